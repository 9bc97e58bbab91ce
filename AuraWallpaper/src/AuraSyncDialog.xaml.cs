/*
 * Shows a localized confirmation dialog and reports the outcome through
 * GlobalVariable.isSetCustom. OK sets it true, while Cancel or the window losing activation sets
 * it false, and each of these paths closes the window. Once loaded, it drops the system-menu style
 * and paints a generated bitmap, sized to the content, as its background. When closed, it trims
 * process memory and forces a full garbage collection.
 */
using System;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Interop;

namespace AuraWallpaper
{
    public partial class AuraSyncDialog : Window
    {
        /// <summary>
        /// These are Win32 values: the index that GetWindowLong and SetWindowLong use for the
        /// window style, and the style bit that gives a window its system menu.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x00080000;

        public AuraSyncDialog()
        {
            InitializeComponent();
            //https://stackoverflow.com/questions/602173/wpf-window-loaded-event-vs-initialized-event
            Loaded += Window_Loaded;
            Closed += window_Closed;
            Deactivated += Window_Deactivated;

            // i18n_Started
            labelTitle.Content = Properties.Resources.i18n_SWToSlideshow_Title;
            TBcontent.Text = Properties.Resources.i18n_SWToSlideshow_Content;
            okBtn.Content = Properties.Resources.OK;
            cancelBtn.Content = Properties.Resources.Button_Cancel;
            DataContext = this;
            // i18n_Ended
        }

        /// <summary>
        /// Clicking away from the dialog counts as cancelling, so the flag is cleared and the
        /// window closes.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            GlobalVariable.isSetCustom = false;
            Close();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            WinAPI.RemoveIcon(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Reads the current style, clears only the system-menu bit and writes the style back.
            // This needs the native handle, so it runs in Loaded rather than in the constructor.
            WinAPI.SetWindowLong(hwnd, GWL_STYLE, WinAPI.GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
            double w = -1; double h = -1;
            // If Content is not a FrameworkElement, w and h stay -1 and reach the bitmap call as
            // -1 after the int cast.
            if (this.Content is FrameworkElement content)
            {
                // Use ActualWidth and ActualHeight properties of the content control.
                w = content.ActualWidth;
                h = content.ActualHeight;
            }
            var imgBrush = new ImageBrush();
            Image myImage = new Image();
            myImage.Source = BitmapConversion.BitmapToImageSource(BitmapConversion.DrawBackgroundLine((int)w, (int)h, 1));
            imgBrush.ImageSource = myImage.Source;
            Background = imgBrush;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // The handler is detached before Close so that a deactivation while closing cannot run
            // Window_Deactivated and reset the flag to false.
            Deactivated -= Window_Deactivated;
            GlobalVariable.isSetCustom = false;
            Close();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            Deactivated -= Window_Deactivated;
            GlobalVariable.isSetCustom = true;
            Close();
        }

        private void MoveBottomRightEdgeOfWindowToMousePosition()
        {
            var dpiScale = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
            var mousePosition = dpiScale.Transform(GetMousePosition());
            Left = mousePosition.X - ActualWidth;
            Top = mousePosition.Y - ActualHeight;
        }

        public System.Windows.Point GetMousePosition()
        {
            System.Drawing.Point point = System.Windows.Forms.Control.MousePosition;
            return new System.Windows.Point(point.X, point.Y);
        }

        private void window_Closed(object sender, EventArgs e)
        {

            WinAPI.SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);

            // CompactOnce makes the next full blocking collection also compact the large object
            // heap, after which the setting reverts to its default.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            System.GC.Collect();
            // Waiting for finalizers and then collecting again also frees objects that were kept
            // alive only until their finalizers ran.
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();

        }
    }
}
