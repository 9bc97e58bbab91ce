/*
 * A WPF window meant never to be seen. It is placed far off-screen, has its native handle created
 * up front, and is removed from the taskbar once it has loaded.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;

namespace AuraWallpaper.Core
{
    public partial class InvisibleWindow : Window
    {
        public InputForwardMode InputMode { get; private set; }

        private const int WM_SYSCOMMAND = 0x0112;

        public InvisibleWindow()
        {
            InitializeComponent();

            this.Loaded += Windows_Loaded;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // With a manual startup location, a Left of -99999 puts the window outside any
            // monitor's visible area.
            Left = -99999;

            // EnsureHandle creates the native window without showing it, so the handle exists
            // before Show or Loaded.
            new WindowInteropHelper(this).EnsureHandle();
        }
        private void Windows_Loaded(object sender, RoutedEventArgs e)
        {
            WindowOperations.RemoveWindowFromTaskbar(new WindowInteropHelper(this).Handle);
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            var handle = new WindowInteropHelper(this);
            var _mainWindowPtr = handle.Handle;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
        }
    }
}
