/*
 * Restyles WinForms ToolStrip menus. A nested color table supplies a light-to-blue menu strip
 * gradient, a transparent menu border, and a transparent image margin and pressed-check
 * background. The overridden paint hooks shift item text down, outline the selected item instead
 * of filling it, and draw a gray separator line. They also place images at x=12, draw a white
 * chevron for submenu arrows and draw a resource image as the check mark. The constructor computes
 * VerticalPadding once, and both the text hook and the check hook read it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace AuraWallpaper
{
    class MyRenderer2 : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// Pixel offset added to each item's text rectangle; the check image's top is also derived
        /// from it.
        /// </summary>
        public int VerticalPadding;

        public MyRenderer2()
            : base(new MenuColorTable())
            
        {
            using(Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Scale relative to 120 DPI: 96 DPI gives 0.8 and 120 DPI gives 1.
                float dpiScale = graphics.DpiX / 120;
                using (var font = new Font("Segoe UI", 14 * dpiScale, FontStyle.Regular, GraphicsUnit.Pixel))
                {
                    // Half the glyph height is subtracted from a scaled 18 px. For example, at
                    // scale 1, a measured height of 20 gives 18 - 10 = 8; the halving is integer
                    // division.
                    VerticalPadding = Convert.ToInt32(18 * dpiScale) - (TextRenderer.MeasureText("A", font).Height / 2);
                }
            }
            
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            
            // Clearing HidePrefix lets ampersand mnemonics show their underline.
            e.TextFormat &= ~TextFormatFlags.HidePrefix;
            e.TextFormat |= TextFormatFlags.VerticalCenter;
            Rectangle rect = e.TextRectangle;
            // The text is first centered vertically, then shifted down by VerticalPadding.
            rect.Offset(0, VerticalPadding);
            e.TextRectangle = rect;

            base.OnRenderItemText(e);
        }

        public class MenuColorTable : ProfessionalColorTable
        {
            public MenuColorTable()
            {
                // Without this, system colors would replace the overridden colors below.
                UseSystemColors = false;
            }

            public override Color MenuBorder
            {
                get
                {
                    return Color.Transparent;
                }
            }

            public override Color MenuStripGradientBegin
            {
                get
                {
                    return Color.AliceBlue;
                }
            }

            public override Color MenuStripGradientEnd
            {
                get
                {
                    return Color.DodgerBlue;
                }
            }

            public override Color ImageMarginGradientMiddle
            {
                get
                {
                    return Color.Transparent;
                }
            }

            public override Color ImageMarginGradientEnd
            {
                get
                {
                    return Color.Transparent;
                }
            }

            public override Color ImageMarginGradientBegin
            {
                get
                {
                    return Color.Transparent;
                }
            }

            public override Color CheckPressedBackground
            {
                get
                {
                    return Color.Transparent;
                }
            }
        }

        //customize rendering the menu selected item
        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            Color c = Color.FromArgb(0, 138, 166);
            // Unselected items keep the base background and get white text.
            if (!e.Item.Selected)
            {
                e.Item.ForeColor = Color.White;
                base.OnRenderMenuItemBackground(e);
                return;
            }

            
            Rectangle rc = new Rectangle(Point.Empty, e.Item.Size);
            e.Graphics.FillRectangle(Brushes.Transparent, rc);
            using (var pen = new Pen(c))
            {
                // The outline spans x=1 to Width-4 and y=0 to Height-1. DrawRectangle covers one
                // pixel past the given width and height, so the outline stays inside the item.
                e.Graphics.DrawRectangle(pen, 1, 0, rc.Width - 5, rc.Height - 1);
            }
            // The selected item's text takes the same teal as its outline.
            e.Item.ForeColor = c;
        }

        //customize rendering the separator
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            Color c = Color.FromArgb(115, 115, 115);
            // The base separator is drawn first, then a gray line at y=3 from x=12 to the item's
            // width is drawn over it.
            base.OnRenderSeparator(e);
            int width = e.Item.Width;
            int y = 3;
            using (var pen = new Pen(c))
            {
                e.Graphics.DrawLine(pen, 12, y, width, y);
            }
            
        }

        //customize image rendering
        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
        {
            // Keeps the computed Y and size but pins X to 12.
            Rectangle imageRect = new Rectangle(12, e.ImageRectangle.Y, e.ImageRectangle.Width, e.ImageRectangle.Height);
            Image image = e.Image;
            Point location = new Point(imageRect.Location.X, imageRect.Location.Y);


            if (!imageRect.IsEmpty && image != null)
            {
                bool disposeDisabled = false;
                if (!e.Item.Enabled)
                {
                    // CreateDisabledImage returns a new grayed image. Only that copy is disposed
                    // after drawing, never the item's own image.
                    image = CreateDisabledImage(image);
                    disposeDisabled = true;
                }

                // With scaling None the image is drawn at its native size; otherwise it is
                // stretched to imageRect.
                if (e.Item.ImageScaling == ToolStripItemImageScaling.None)
                {
                    e.Graphics.DrawImage(image, location);
                }
                else
                {
                    e.Graphics.DrawImage(image, imageRect);
                }
                if (disposeDisabled)
                {
                    image.Dispose();
                }
            }
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            // The arrow's X is placed 36 px left of the item's right edge instead of using
            // ArrowRectangle's X.
            Point p = new Point(e.Item.Bounds.Right - 36, e.ArrowRectangle.Location.Y);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle re = new Rectangle(p, e.ArrowRectangle.Size);
            // Shrinks 2 px per side horizontally and 6 px vertically, so a 10x20 rectangle becomes
            // 6x8.
            re.Inflate(-2, -6);
            // The three points form a right-pointing chevron.
            e.Graphics.DrawLines(Pens.White, new Point[]{new Point(re.Left, re.Top),
                new Point(re.Right, re.Top + re.Height /2),
                new Point(re.Left, re.Top+ re.Height)});
        }
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                float dpiScale = graphics.DpiX / 120f;
                // Draws a 32x32 image scaled by DPI, whose right edge ends 12 scaled px before the
                // item's right edge. At scale 1 it starts at Right-44, and its top is
                // VerticalPadding-4.
                e.Graphics.DrawImage(Properties.Resources.briveria_sw_done2, new RectangleF(e.Item.Bounds.Right - 44 * dpiScale, VerticalPadding - 4 * dpiScale, 32 * dpiScale, 32 * dpiScale));
            }
        }
    }
}
