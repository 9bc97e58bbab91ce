/*
 * A hidden helper window. The constructor parks it far off-screen and creates its native handle
 * before it is ever shown, and once it has loaded, the Loaded handler removes it from the taskbar.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace AuraWallpaper.Core
{
    public partial class InvisibleWindow : Window
    {
        /// <summary>
        /// InputMode Property change
        /// </summary>
        public InputForwardMode InputMode { get; private set; }

        public InvisibleWindow()
        {
            InitializeComponent();

            Loaded += Windows_Loaded;
            
            WindowStartupLocation = WindowStartupLocation.Manual;
            // With manual startup location, Left = -99999 places the window beyond any monitor, so
            // showing it draws nothing visible.
            Left = -99999;

            // EnsureHandle creates the Win32 handle now, so callers can use the handle before Show
            // is called.
            new WindowInteropHelper(this).EnsureHandle();
        }
        
        /// <summary>
        /// Remove window from Taskbar
        /// </summary>
        private void Windows_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs from Loaded, when the window's handle is in use.
            WindowOperations.RemoveWindowFromTaskbar(new WindowInteropHelper(this).Handle);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            WindowInteropHelper helper = new WindowInteropHelper(this);
            var sourceHandle = helper.Handle;
        }

        private const int WM_SYSCOMMAND = 0x0112;

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
    }
}
