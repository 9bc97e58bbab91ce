using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Diagnostics;

namespace AuraWallpaper
{
    /// <summary>
    /// AuraSyncDialog.xaml 的互動邏輯
    /// </summary>
    public partial class AuraSyncDialog : Window
    {
        const int GWL_STYLE = -16;
        const int WS_SYSMENU = 0x80000;
        public AuraSyncDialog()
        {
            InitializeComponent();
            this.Loaded += Window_Loaded;
            this.Closed += window_Closed;
            Deactivated += new System.EventHandler(Window_Deactivated);
	        labelTitle.Content = Properties.Resources.i18n_SWToSlideshow_Title;
            TBcontent.Text = Properties.Resources.i18n_SWToSlideshow_Content;
            okBtn.Content = Properties.Resources.OK;
            cancelBtn.Content = Properties.Resources.Button_Cancel;
            DataContext = this;
        }
        /// <summary>
        /// Clicking away counts as cancel.
        /// </summary>
        void Window_Deactivated(object sender, System.EventArgs e)
        {
            GlobalVariable.isSetCustom = false;
            Close();
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            WinAPI.RemoveIcon(this);
        }

        void Window_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Get this window's handle
            IntPtr hwnd = new WindowInteropHelper(this).Handle;

            // Remove the system menu from the window style
            WinAPI.SetWindowLong(hwnd, GWL_STYLE, WinAPI.GetWindowLong(hwnd, GWL_STYLE) & ~WS_SYSMENU);
            // The background is drawn at the content's rendered size, which is only known after
            // layout, hence Loaded. If Content is not a FrameworkElement, -1 is passed.
            double WindowWidth = -1;
            double WindowHeight = -1;
            if (Content is FrameworkElement element)
            {
                WindowWidth = element.ActualWidth;
                WindowHeight = element.ActualHeight;
            }

            var brush = new ImageBrush();
            var img = new Image();
            img.Source = BitmapConversion.BitmapToImageSource(BitmapConversion.DrawBackgroundLine((int)WindowWidth, (int)WindowHeight, 1));
            brush.ImageSource = img.Source;
            Background = brush;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Detached before Close so that a Deactivated raised while closing does not run
            // Window_Deactivated and set isSetCustom back to false.
            Deactivated -= new System.EventHandler(Window_Deactivated);
            GlobalVariable.isSetCustom = false;
            Close();
        }
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            Deactivated -= new System.EventHandler(Window_Deactivated);
            GlobalVariable.isSetCustom = true;
            Close();
        }
        /// <summary>
        /// The mouse position is in device pixels. TransformFromDevice converts it to WPF units,
        /// e.g. 1500 px at 150% scaling becomes 1000.
        /// </summary>
        private void MoveBottomRightEdgeOfWindowToMousePosition()
        {
            System.Windows.Media.Matrix m = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
            Point mousePosition = m.Transform(GetMousePosition());

            this.Left = mousePosition.X - this.ActualWidth;
            this.Top = mousePosition.Y - this.ActualHeight;
        }
        public Point GetMousePosition()
        {
            var point = System.Windows.Forms.Control.MousePosition;
            return new Point(point.X, point.Y);
        }
        /// <summary>
        /// Trims the working set, then compacts the large object heap once. The second Collect
        /// reclaims what the finalizers released.
        /// </summary>
        private void window_Closed(object sender, System.EventArgs e)
        {
            Process process = Process.GetCurrentProcess();
            WinAPI.SetProcessWorkingSetSize(process.Handle, -1, -1);

            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }
    }
}
