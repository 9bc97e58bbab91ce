/*
 * Shows a small settings window where each screen in the given list gets a panel with a checkbox
 * and a scaler choice, with checkboxes laid out on a canvas to mirror the screen arrangement.
 * Apply writes those choices back into SystrayViewModel.remainingScreens by index and sets
 * isSetCustom to true. Cancel or clicking away sets it to false. Either way the window closes, and
 * closing drops the panels and forces memory to be reclaimed.
 */
using AuraWallpaper.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace AuraWallpaper
{
    public partial class CustomScreen : Window
    {
        /// <summary>
        /// Index i here matches index i in the constructor's list and in
        /// SystrayViewModel.remainingScreens, which Apply_Click relies on.
        /// </summary>
        private List<ScreenPanel> ScreenUIDockpanel = new List<ScreenPanel>();
        private const int GWL_STYLE = -16;
        private const int WS_SYSMENU = 0x80000;

        // https://learn.microsoft.com/windows/win32/winmsg/window-styles

        public CustomScreen(List<AWPScreen> remainingScreens)
        {
            InitializeComponent();
            Loaded += Window_Loaded;
            Closed += window_Closed;
            Deactivated += Window_Deactivated;

            DataContext = this;

            // i18n
            CustomScreenTitle.Content = Properties.Resources.CustomScreen_title;

            ApplyBtn.Content = Properties.Resources.Button_Apply;
            CancelBtn.Content = Properties.Resources.Button_Cancel;

            // DrawScreenLayout returns the canvas size plus one position per screen, in the same
            // order as remainingScreens.
            var (w, h, positions) = GlobalFunction.DrawScreenLayout(remainingScreens);
            canvas1.Width = w;
            canvas1.Height = h;

            for (int i = 0; i < remainingScreens.Count; ++i)
            {
                ScreenUIDockpanel.Add(new ScreenPanel(
                    this,
                    remainingScreens[i].Apply,
                    remainingScreens[i].DeviceNumber,
                    positions[i],
                    remainingScreens[i].Scaler
                ));
                // Inserting at i + 1 keeps the panels in screen order after the first child of
                // sta.
                sta.Children.Insert(i + 1, ScreenUIDockpanel[i].dockPanel);
                canvas1.Children.Add(ScreenUIDockpanel[i].ScreenCheckbox);
            }
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Losing focus counts as a cancel.
            SystrayViewModel.isSetCustom = false;
            Close();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            WinAPI.RemoveIcon(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // https://learn.microsoft.com/windows/win32/winmsg/window-styles
            // https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-setwindowlonga
            // https://learn.microsoft.com/windows/win32/api/winuser/nf-winuser-getwindowlonga
            IntPtr handle = new WindowInteropHelper(this).Handle;
            // Clearing the WS_SYSMENU bit (0x80000) from the current style hides the title bar's
            // system menu and caption buttons while keeping all other style bits.
            WinAPI.SetWindowLong(handle, GWL_STYLE, WinAPI.GetWindowLong(handle, GWL_STYLE) & ~WS_SYSMENU);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Detached first so that deactivation during Close cannot run Window_Deactivated a
            // second time.
            Deactivated -= Window_Deactivated;
            SystrayViewModel.isSetCustom = false;
            Close();
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            // Without this, deactivation during Close could run Window_Deactivated and reset
            // isSetCustom to false after it is set below.
            Deactivated -= Window_Deactivated;

            for (int i = 0; i < ScreenUIDockpanel.Count; ++i)
            {
                if (ScreenUIDockpanel[i].checkbox.IsChecked != true)
                {
                    SystrayViewModel.remainingScreens[i].Apply = false;
                }
                else
                {
                    SystrayViewModel.remainingScreens[i].Apply = true;
                }

                // The combobox holds localized scaler names, which are converted back to the value
                // stored on the screen.
                SystrayViewModel.remainingScreens[i].Scaler = GlobalFunction.Scaler_i18n2WPF((string)ScreenUIDockpanel[i].combobox.SelectedItem);
            }

            SystrayViewModel.isSetCustom = true;
            Close();
        }

        private void MoveBottomRightEdgeOfWindowToMousePosition()
        {
            // ウィンドウの右下の端をマウスポインターの位置に移動する
            Matrix transformFromDevice = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice;
            // The mouse position is in device pixels. At 150% scaling, (1920, 1080) becomes (1280,
            // 720) in WPF units. With a window width of 300, Left is 980.
            Point position = transformFromDevice.Transform(GetMousePosition());

            Left = position.X - ActualWidth;
            Top = position.Y - ActualHeight;
        }

        /// <summary>
        /// マウスポインターの位置を取得する
        /// </summary>
        /// <returns>マウスポインターの座標</returns>
        public Point GetMousePosition()
        {
            System.Drawing.Point position = System.Windows.Forms.Control.MousePosition;
            return new Point(position.X, position.Y);
        }

        private void window_Closed(object sender, System.EventArgs e)
        {
            ScreenUIDockpanel = null;
            // Passing -1 for both sizes asks Windows to trim the process working set.
            WinAPI.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // The second collection reclaims objects whose finalizers ran in between.
            GC.Collect();
        }
    }
}
