/*
 * Renders menus with fixed accent colours and resource images, scaled to the desktop DPI. The
 * constructor reads the DPI once to compute VerticalPadding, which is shared by the text, arrow
 * and check drawing so that they line up vertically. The arrow and check methods read the DPI
 * again on every paint. The nested colour table makes the border, the image margin and the checked
 * background transparent.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AuraWallpaper
{
    class MyRenderer : ToolStripProfessionalRenderer
    {
        public MyRenderer() : base(new MenuColorTable())
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Dividing DpiX by 120 gives a factor of 1.0 at 120 DPI, 1.2 at 144 and 0.8 at 96,
                // and the float division keeps the fraction.
                float scaling = g.DpiX / 120;//150%縮放DpiX = 144; 125% = 120;100% = 96;
                using (Font font = new Font("Segoe UI", 14 * scaling, FontStyle.Bold, GraphicsUnit.Pixel))
                {
                    // Padding is 16 scaled pixels minus half the measured height of a letter,
                    // using integer division. For example, at scale 1.0 with a measured height of
                    // 20 the padding is 16 - 10 = 6.
                    VerticalPadding = Convert.ToInt32(16 * scaling) - (TextRenderer.MeasureText("A", font).Height / 2);
                }
            }
        }

        public int VerticalPadding;

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (e != null)
            {
                // Clearing HidePrefix lets a mnemonic's underline show. The text rectangle is then
                // moved down by VerticalPadding before the base drawing runs.
                e.TextFormat &= ~TextFormatFlags.HidePrefix;
                e.TextFormat |= TextFormatFlags.VerticalCenter;
                var textArea = e.TextRectangle;
                textArea.Offset(0, VerticalPadding);
                e.TextRectangle = textArea;
                base.OnRenderItemText(e);
            }
        }
        //選單項目被選中背景
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            Color borderColor = Color.FromArgb(0, 138, 166);
            // An unselected item gets white text and the default background. A selected item gets
            // an accent outline and text in the same accent colour.
            if (!e.Item.Selected)
            {
                e.Item.ForeColor = Color.White;
                base.OnRenderMenuItemBackground(e);
                return;
            }
            Rectangle rect = new Rectangle(Point.Empty, e.Item.Size);
            e.Graphics.FillRectangle(Brushes.Transparent, rect);
            using (Pen p = new Pen(borderColor))
            {
                // The outline starts one pixel in and is drawn 5 pixels narrower and 1 pixel
                // shorter than the item, so it stays inside the item's bounds.
                e.Graphics.DrawRectangle(p, 1, 0, rect.Width - 5, rect.Height - 1);
            }
            e.Item.ForeColor = borderColor;
        }
        //繪製自訂分隔線
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            Color SeparatorColor = Color.FromArgb(115, 115, 115);
            // The base separator is drawn first, and a grey line is then drawn over it at y = 3,
            // from x = 12 to the item's width.
            base.OnRenderSeparator(e);

            int width = e.Item.Width;
            int y = 3;
            using (Pen p = new Pen(SeparatorColor))
            {
                e.Graphics.DrawLine(p, 12, y, width, y);
            }
        }

        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle rect = new Rectangle(12, e.ImageRectangle.Y, e.ImageRectangle.Width, e.ImageRectangle.Height);

            Image image = e.Image;
            // Image position
            Point location = new Point(rect.Location.X, rect.Location.Y);

            // Don't draw empty…
            if (rect.IsEmpty || image == null)
            {
                return;
            }

            bool disposeImage = false;

            if (!e.Item.Enabled)
            {
                image = ToolStripRenderer.CreateDisabledImage(image);
                // CreateDisabledImage returns a new image, so only that copy is disposed after
                // drawing, while e.Image is left alone.
                disposeImage = true;
            }

            if (e.Item.ImageScaling == ToolStripItemImageScaling.None)
            {
                e.Graphics.DrawImage(image, location);
            }
            else
            {
                e.Graphics.DrawImage(image, rect);
            }

            if (disposeImage)
            {
                image.Dispose();
            }
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                float scaling = g.DpiX / 120;//150%縮放DpiX = 144; 125% = 120;100% = 96;
                // Draws a square 32 scaled pixels wide, with its left edge 44 scaled pixels left
                // of the item's right bound and its top 4 scaled pixels above VerticalPadding. For
                // example, at scale 1.0 with a padding of 6 it spans y = 2 to 34.
                e.Graphics.DrawImage(Properties.Resources.trayArrow, new RectangleF(
                    e.Item.Bounds.Right - 44 * scaling,
                    VerticalPadding - 4 * scaling,
                    32 * scaling, 32 * scaling));
            }
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                float scaling = g.DpiX / 120;//150%縮放DpiX = 144; 125% = 120;100% = 96;
                // Uses the same placement as the arrow, so the check mark appears where a submenu
                // arrow would be.
                e.Graphics.DrawImage(Properties.Resources.briveria_sw_done2, new RectangleF(
                    e.Item.Bounds.Right - 44 * scaling,
                    VerticalPadding - 4 * scaling,
                    32 * scaling, 32 * scaling));
            }
        }

        public class MenuColorTable : ProfessionalColorTable
        {
            public MenuColorTable()
            {
                UseSystemColors = false;
            }
            public override Color MenuBorder => Color.Transparent;
            public override Color MenuStripGradientBegin => Color.AliceBlue;
            public override Color MenuStripGradientEnd => Color.DodgerBlue;
            public override Color ImageMarginGradientMiddle => Color.Transparent;
            public override Color ImageMarginGradientEnd => Color.Transparent;
            public override Color ImageMarginGradientBegin => Color.Transparent;
            public override Color CheckPressedBackground => Color.Transparent;
        }
    }
}
