/*
 * Shows a wallpaper image with coloured regions whose fills follow per-LED colours from
 * GlobalVariable.DevDict for one display. The constructor builds the regions as Rectangles in the
 * jagged array sub, choosing one of four layouts by Config.Name and HasMultiGradientDirection.
 * SW_mode_on repeats that same choice to hook a matching animation to a 62 ms timer, so each
 * animation relies on the sub shape its init method built. A second, one-second timer checks
 * whether the wallpaper window is covered and stops or restarts the animation timer on each
 * change. Closing drops the timers and canvas children and forces garbage collection.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Drawing;
using Image = System.Drawing.Image;
using Color = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;
using Point = System.Windows.Point;


namespace AuraWallpaper
{
    /// <summary>
    /// Interaction logic for SoftwareMode.xaml
    /// </summary>
    public partial class SoftwareMode : Window
    {
        /// <summary>
        /// Created and enabled by MonitorWatchTimer; setting IsEnabled to true starts a
        /// DispatcherTimer, so no Start call is needed there.
        /// </summary>
        public DispatcherTimer OverlayWatchTimer;
        public DispatcherTimer AuraSyncTimer;
        private WallpaperScaler Scaler;
        private ConfigJsonModel Config;
        private string WallpaperPath;
        /// <summary>
        /// Shape depends on the layout: one row holding one Rectangle for the typical and radial
        /// layouts, one row per sub-image with one Rectangle each for the new layout, and one row
        /// per sub-image with one Rectangle per group member for the multi-gradient layout.
        /// </summary>
        private Rectangle[][] sub;
        private IntPtr WallpaperWindowHandle;
        private string DeviceName;
        /// <summary>
        /// Starts at -1 so the first overlay check, which yields 0 or 1, always counts as a change
        /// and calls Stop or Play.
        /// </summary>
        private int IsOverLay = -1;

        public SoftwareMode(WallpaperScaler scaler, string DeviceName, WallpaperModel WallpaperItem, bool IsGx550 = false)
        {
            InitializeComponent();
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
            DataContext = this;
            Title = "Aura Wallpaper Service";

            // The parameter shadows the field; the prefixed field value is the key used to look up
            // this display's LED colours in GlobalVariable.DevDict on every animation tick.
            this.DeviceName = "DISPLAY " + DeviceName;
            Scaler = scaler;

            this.Loaded += SoftwareMode_Loaded;
            Closed += SoftwareMode_Closed;

            // EnsureHandle creates the native window before the window is shown, so the handle is
            // ready for the overlay checks made by the one-second timer.
            WallpaperWindowHandle = new WindowInteropHelper(this).EnsureHandle();

            Config = WallpaperItem.ConfigJson;
            WallpaperPath = WallpaperItem.AWPInfoFolderPath;
            // The scaler is cast to Stretch by its numeric value, so WallpaperScaler members must
            // keep the same numbers as the matching Stretch members.
            vb.Stretch = (Stretch)Scaler;

            // The branch order must match SW_mode_on: a wallpaper that passes the typical check
            // never reaches the Zephyrus G14 or multi-gradient tests, and each animation indexes
            // sub in the shape built here. The radial layout reuses initTypicalWp because
            // RadialAnimation also paints a single Rectangle.
            if (GlobalFunction.IsTypical16AreasWallPaper(Config.Name))
            {
                initTypicalWp();
                GlobalFunction.Logger.Info("[SoftwareMode][Animation] SoftwareMode mode (Typical) on.");
            }
            else if (Config.Name == "Zephyrus G14")
            {
                initTypicalWp();
                GlobalFunction.Logger.Info("[SoftwareMode][Animation] SoftwareMode mode (Radial) on.");
            }
            else if (Config.HasMultiGradientDirection)
            {
                initMultiGradientWp();
                GlobalFunction.Logger.Info("[SoftwareMode][Animation] SoftwareMode mode (HasMultiGradientDirection) on.");
            }
            else
            {
                initNewWp();
                GlobalFunction.Logger.Info("[SoftwareMode][Animation] SoftwareMode mode (New) on.");
            }
            SW_mode_on();

            MonitorWatchTimer();
        }


        /// <summary>
        /// Composites every sub-image onto one transparent bitmap at its configured position and
        /// size, then uses it as the opacity mask of a single full-size Rectangle, so one gradient
        /// spread across that Rectangle colours each area by where it lies horizontally.
        /// </summary>
        private void initTypicalWp()
        {
            int width = Config.Pixel_width;
            int height = Config.Pixel_height;
            
            Bitmap maskBitmap = new Bitmap(width, height);
            sub = new Rectangle[1][];
   

            Bitmap[] bitmaps = GlobalFunction.ConfigSubImages(WallpaperPath, Config);

            for (int i = 0; i < bitmaps.Length; i++)
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(maskBitmap))
                {
                    g.DrawImage(bitmaps[i], Config.SubImageInfo[i].SubPixel_X, Config.SubImageInfo[i].SubPixel_Y, Config.SubImageInfo[i].SubPixel_width, Config.SubImageInfo[i].SubPixel_height);
                }
                // Each source bitmap is disposed once drawn into the mask; only the composite is
                // used afterwards.
                bitmaps[i].Dispose();
            }

            // A transparent fill hides the shape until the first animation tick replaces it with a
            // gradient.
            sub[0] = new Rectangle[] { new Rectangle(){
                OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(maskBitmap)),
                Fill = new SolidColorBrush(Colors.Transparent),

                    Width = Config.Pixel_width,
                    Height = Config.Pixel_height
            } };

            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;

            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;

            canvas1.Children.Add(sub[0][0]);

            maskBitmap.Dispose();
        }

        /// <summary>
        /// Builds one Rectangle per group member of each sub-image, masked by that member's bitmap,
        /// sized to it and placed on the canvas at its SubPixel_X and SubPixel_Y, so
        /// MultiGradientAnimation can give each member its own gradient.
        /// </summary>
        private void initMultiGradientWp()
        {

            sub = new Rectangle[Config.SubImageInfo.Count][];

            for (int i = 0; i < Config.SubImageInfo.Count; i++)
            {
                sub[i] = new Rectangle[Config.SubImageInfo[i].Group.Count];

                Bitmap[] subPanels = GlobalFunction.ConfigSubGroupImages(WallpaperPath, Config.SubImageInfo[i]);

                for (int q = 0; q < Config.SubImageInfo[i].Group.Count; q++)
                {
                    sub[i][q] = new Rectangle()
                    {
                        OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(subPanels[q])),
                        Fill = new SolidColorBrush(ColorUtils.HexToColor("#C0ff0050")),
                        Width = subPanels[q].Width,
                        Height = subPanels[q].Height
                    };

                    // Aliased edge mode turns off anti-aliasing of the shape's edges.
                    RenderOptions.SetEdgeMode(sub[i][q], EdgeMode.Aliased);
                    Canvas.SetLeft(sub[i][q], Config.SubImageInfo[i].Group[q].SubPixel_X);
                    Canvas.SetTop(sub[i][q], Config.SubImageInfo[i].Group[q].SubPixel_Y);

                    canvas1.Children.Add(sub[i][q]);

                    subPanels[q].Dispose();
                }

            }

            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;

            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;

        }


        /// <summary>
        /// Builds one Rectangle per sub-image, masked by its bitmap and placed at its configured
        /// offset; Fill starts null, so nothing shows until NewAnimation assigns a gradient.
        /// </summary>
        private void initNewWp()
        {
            
            Bitmap[] bitmaps = GlobalFunction.ConfigSubImages(WallpaperPath, Config);

            sub = new Rectangle[bitmaps.Length][];

            for (var j = 0; j < bitmaps.Length; j++)
            {
                sub[j] = new Rectangle[1];
                sub[j][0] = new Rectangle()
                {
                    OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(bitmaps[j])),
                    Fill = null,
                    Width = bitmaps[j].Width,
                    Height = bitmaps[j].Height
                };

                RenderOptions.SetEdgeMode(sub[j][0], EdgeMode.Aliased);
                Canvas.SetLeft(sub[j][0], Config.SubImageInfo[j].SubPixel_X);
                Canvas.SetTop(sub[j][0], Config.SubImageInfo[j].SubPixel_Y);

                canvas1.Children.Add(sub[j][0]);

                bitmaps[j].Dispose();
            }
            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;

            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;

            bitmaps = null;
        }

        /// <summary>
        /// Runs once the window is laid out, so ActualWidth and the DPI are known; it hides the
        /// window from the taskbar, applies the Fill scale and loads the background image.
        /// </summary>
        private void SoftwareMode_Loaded(object sender, RoutedEventArgs e)
        {

            GlobalFunction.Logger.Info("[SoftwareMode] SoftwareMode window Loaded.");

            WindowOperations.RemoveWindowFromTaskbar(new WindowInteropHelper(this).Handle);



            string wallpaperBG = System.IO.Path.Combine(WallpaperPath, Config.FileName);

            GlobalFunction.Logger.Debug(ActualWidth.ToString());
            GlobalFunction.Logger.Debug(ActualHeight.ToString());

            double scaled = 1;
            int ScreenWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            var dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;

            // At a DPI scale of 1.25, dpiScale / 0.25 is 5, so the test is ActualWidth equal to
            // 0.6 times the primary screen width, and on a match scaled becomes 4 / 5 = 0.8; at
            // 1.0 the ratios are 0.75 and 1.0. Any other width leaves scaled at 1.
            if (ActualWidth == 3 / (dpiScale / 0.25) * ScreenWidth)
            {
                scaled = 4 / (dpiScale / 0.25);
            }

            GlobalFunction.Logger.Debug("scaled: " + scaled.ToString());

            // Only the Fill scaler gets the transform; the origin of 0.5, 0.5 scales about the
            // element's centre rather than its top-left corner.
            if (Scaler == WallpaperScaler.Fill)
            {
                ScaleTransform t = new ScaleTransform(scaled, scaled);
                g1.RenderTransformOrigin = new Point(0.5, 0.5);
                g1.RenderTransform = t;
            }


            bg.Source = BitmapConversion.SetBitmapFromFile(wallpaperBG);
        }


        private void SW_mode_on()
        {
            // Read once and captured by the tick lambda, so later changes to Config.SubImageInfo
            // are not seen by the animation.
            int SubimageCounts = Config.SubImageInfo.Count;

            AuraSyncTimer = new DispatcherTimer(DispatcherPriority.Send);

            if (GlobalFunction.IsTypical16AreasWallPaper(Config.Name))
            {
                AuraSyncTimer.Tick += (sender, e) => { TypicalAnimation(sender, e, SubimageCounts); };
            }
            else if (Config.Name == "Zephyrus G14")
            {
                AuraSyncTimer.Tick += (sender, e) => { RadialAnimation(sender, e, SubimageCounts); };
            }
            else if (Config.HasMultiGradientDirection)
            {
                AuraSyncTimer.Tick += (sender, e) => { MultiGradientAnimation(sender, e, SubimageCounts); };
            }
            else
            {
                AuraSyncTimer.Tick += (sender, e) => { NewAnimation(sender, e, SubimageCounts); };
            }
            // 62 ms gives roughly 16 repaints per second; Send priority runs the ticks ahead of
            // other queued dispatcher work.
            AuraSyncTimer.Interval = TimeSpan.FromMilliseconds(62);
            AuraSyncTimer.IsEnabled = true;
            AuraSyncTimer.Start();
            

        }


        /// <summary>
        /// Gives each group member an absolute-coordinate linear gradient from the configured start
        /// point to the end point, shifted into the Rectangle's own coordinates by subtracting its
        /// offset: a gradient start X of 500 on a member at SubPixel_X 400 becomes 100. The stops
        /// run from LED i's colour to LED i+1's, both with LED i's alpha.
        /// </summary>
        private void MultiGradientAnimation(object sender, EventArgs e, int SubimageCounts)
        {
            // While unsynced the method returns early, so the fills from the last tick stay on
            // screen.
            if (GlobalVariable.SyncStatus == AuraSyncStatus.UNSYNC)
            {
                return;
            }

            for (var i = 0; i < SubimageCounts; i++)
            {
                // Because length is one more than SubimageCounts, i % length and (i + 1) % length
                // never wrap, so the last sub-image reads ledProperties[SubimageCounts] and the
                // list needs at least SubimageCounts + 1 entries.
                int length = SubimageCounts + 1;
                for (var j = 0; j < Config.SubImageInfo[i].Group.Count; j++)
                {
                    LinearGradientBrush linearGradientBrush = new LinearGradientBrush();
                    sub[i][j].Fill = linearGradientBrush;
                    linearGradientBrush.MappingMode = BrushMappingMode.Absolute;
                    SubImageGroupInfoModel subImageInfo = Config.SubImageInfo[i].Group[j];
                    double startX = subImageInfo.gradientStartPoint_X - subImageInfo.SubPixel_X;
                    double startY = subImageInfo.gradientStartPoint_Y - subImageInfo.SubPixel_Y;
                    double endX = subImageInfo.gradientEndPoint_X - subImageInfo.SubPixel_X;
                    double endY = subImageInfo.gradientEndPoint_Y - subImageInfo.SubPixel_Y;
                    linearGradientBrush.StartPoint = new Point(startX, startY);
                    linearGradientBrush.EndPoint = new Point(endX, endY);

                    Color sub_color1 = Color.FromArgb(GlobalVariable.DevDict[this.DeviceName].ledProperties[i].AuraColor.A,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[i % length].AuraColor.R,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[i % length].AuraColor.G,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[i % length].AuraColor.B);
                    Color sub_color2 = Color.FromArgb(GlobalVariable.DevDict[this.DeviceName].ledProperties[i].AuraColor.A,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[(i + 1) % length].AuraColor.R,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[(i + 1) % length].AuraColor.G,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[(i + 1) % length].AuraColor.B);

                    GradientStop gradientStop = new GradientStop(sub_color1, 0.0);
                    GradientStop gradientStop2 = new GradientStop(sub_color2, 1.0);
                    linearGradientBrush.GradientStops.Add(gradientStop);
                    linearGradientBrush.GradientStops.Add(gradientStop2);
                }
            }
        }
        /// <summary>
        /// Paints one horizontal gradient across the single masked Rectangle, with a stop pair per
        /// area at multiples of 1/16. With 16 areas, area 15 gets stops at 0.9375 and 1.0 running
        /// from LED 15's colour to LED 0's, because (j + 1) % SubimageCounts wraps; other counts do
        /// not span exactly 0 to 1.
        /// </summary>
        private void TypicalAnimation(object sender, EventArgs e, int SubimageCounts)
        {
            if (GlobalVariable.SyncStatus == AuraSyncStatus.UNSYNC)
            {
                return;
            }

            LinearGradientBrush linearGradientBrush = new LinearGradientBrush();
            linearGradientBrush.StartPoint = new Point(0.0, 0.5);
            linearGradientBrush.EndPoint = new Point(1.0, 0.5);

            sub[0][0].Fill = linearGradientBrush;
            for (var j = 0; j < SubimageCounts; j++)
            {
                GradientStop gradientStop = new GradientStop(Color.FromArgb(
                    GlobalVariable.DevDict[this.DeviceName].ledProperties[j].AuraColor.A,
                    GlobalVariable.DevDict[this.DeviceName].ledProperties[j % SubimageCounts].AuraColor.R,
                    GlobalVariable.DevDict[this.DeviceName].ledProperties[j % SubimageCounts].AuraColor.G,
                    GlobalVariable.DevDict[this.DeviceName].ledProperties[j % SubimageCounts].AuraColor.B
                    ), 0.0625 * j);
                GradientStop gradientStop2 = new GradientStop(Color.FromArgb(
                    GlobalVariable.DevDict[this.DeviceName].ledProperties[j].AuraColor.A,
                    GlobalVariable.DevDict[this.DeviceName].ledProperties[(j + 1) % SubimageCounts].AuraColor.R,
                    GlobalVariable.DevDict[this.DeviceName].ledProperties[(j + 1) % SubimageCounts].AuraColor.G,
                    GlobalVariable.DevDict[this.DeviceName].ledProperties[(j + 1) % SubimageCounts].AuraColor.B
                    ), 0.0625 * (j + 1));
                linearGradientBrush.GradientStops.Add(gradientStop);
                linearGradientBrush.GradientStops.Add(gradientStop2);


            }
        }

        /// <summary>
        /// Unlike the typical and multi-gradient animations this one is gated on SyncPageStatus,
        /// not SyncStatus. Each Rectangle gets its own opaque left-to-right gradient in relative
        /// coordinates from LED j to LED j+1; with three areas, area 2 blends LED 2 into LED 0.
        /// </summary>
        private void NewAnimation(object sender, EventArgs e, int SubimageCounts)
        {
            if (GlobalVariable.SyncPageStatus == "0")
            {
                return;
            }

            for (var j = 0; j < SubimageCounts; j++)
            {
                sub[j][0].Fill = new LinearGradientBrush(

                    Color.FromArgb(
                        255,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[j % SubimageCounts].AuraColor.R,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[j % SubimageCounts].AuraColor.G,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[j % SubimageCounts].AuraColor.B),

                    Color.FromArgb(
                        255,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[(j + 1) % SubimageCounts].AuraColor.R,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[(j + 1) % SubimageCounts].AuraColor.G,
                        GlobalVariable.DevDict[this.DeviceName].ledProperties[(j + 1) % SubimageCounts].AuraColor.B),

                    new Point(0.0, 0.5),
                    new Point(1.0, 0.5));
            }
        }


        /// <summary>
        /// Fills the single Rectangle from initTypicalWp with a radial gradient centred by default
        /// at 0.5, 0.5; a relative radius of 1.0 reaches past the edges so the corners are covered.
        /// Stops are 0.1 apart, so ten areas span 0 to 1, and area 9 blends LED 9 into LED 0
        /// between 0.9 and 1.0.
        /// </summary>
        private void RadialAnimation(object sender, EventArgs e, int SubimageCounts)
        {
            if (GlobalVariable.SyncPageStatus == "0")
            {
                return;
            }

            RadialGradientBrush radialGradient = new RadialGradientBrush();
            radialGradient.RadiusX = 1.0;
            radialGradient.RadiusY = 1.0;

            sub[0][0].Fill = radialGradient;
            for (var j = 0; j < SubimageCounts; j++)
            {
                GradientStop gradientStop = new GradientStop(
                    Color.FromArgb(255,
                                   GlobalVariable.DevDict[this.DeviceName].ledProperties[j % SubimageCounts].AuraColor.R,
                                   GlobalVariable.DevDict[this.DeviceName].ledProperties[j % SubimageCounts].AuraColor.G,
                                   GlobalVariable.DevDict[this.DeviceName].ledProperties[j % SubimageCounts].AuraColor.B
                                  ),
                    0.1 * j);

                GradientStop gradientStop1 = new GradientStop(
                    Color.FromArgb(255,
                                   GlobalVariable.DevDict[this.DeviceName].ledProperties[(j + 1) % SubimageCounts].AuraColor.R,
                                   GlobalVariable.DevDict[this.DeviceName].ledProperties[(j + 1) % SubimageCounts].AuraColor.G,
                                   GlobalVariable.DevDict[this.DeviceName].ledProperties[(j + 1) % SubimageCounts].AuraColor.B
                                   ),
                    0.1 * (j + 1));

                radialGradient.GradientStops.Add(gradientStop);
                radialGradient.GradientStops.Add(gradientStop1);
            }
        }


        private void MonitorWatchTimer()
        {
            OverlayWatchTimer = new DispatcherTimer(DispatcherPriority.Send);
            OverlayWatchTimer.Tick += new System.EventHandler(OverlayWatchTimer_Tick);
            // The one-second interval bounds how quickly the animation reacts to being covered or
            // uncovered.
            OverlayWatchTimer.Interval = TimeSpan.FromMilliseconds(1000);
            OverlayWatchTimer.IsEnabled = true;

        }

        /// <summary>
        /// Acts only on transitions: Stop when the check reports 1 and Play for any other value,
        /// then records the value so an unchanged state does nothing on later ticks.
        /// </summary>
        private void OverlayWatchTimer_Tick(object sender, EventArgs e)
        {

            var (windowName, isOverlaid) = WindowOperations.IsWallpaperOverLayed(WallpaperWindowHandle);
            if (IsOverLay != isOverlaid)
            {
                if (isOverlaid == 1)
                {
                    GlobalFunction.Logger.Info("OverLay Window Name: " + windowName);
                    GlobalFunction.Logger.Info(DeviceName + " Pause");
                    Stop();
                }
                else
                {
                    GlobalFunction.Logger.Info(DeviceName + " Resume");
                    Play();
                }
            }

            IsOverLay = isOverlaid;
        }
        /// <summary>
        /// Only the animation timer stops; the overlay timer keeps running so a later uncover can
        /// call Play.
        /// </summary>
        public void Stop()
        {
            AuraSyncTimer.IsEnabled = false;
            AuraSyncTimer.Stop();
        }
        public void Play()
        {
            AuraSyncTimer.IsEnabled = true;
            AuraSyncTimer.Start();
        }
        /// <summary>
        /// Identical to Stop.
        /// </summary>
        public void Pause()
        {
            Stop();
        }

        /// <summary>
        /// Drops sub, disables and drops each timer only if it is still enabled, trims the working
        /// set, clears the canvas, forces a full collection and refreshes the desktop.
        /// </summary>
        private void SoftwareMode_Closed(object sender, EventArgs e)
        {
            sub = null;

            if (AuraSyncTimer != null && AuraSyncTimer.IsEnabled)
            {
                AuraSyncTimer.IsEnabled = false;
                AuraSyncTimer = null;
                GlobalFunction.Logger.Info("[SoftwareMode][Closed] SoftwareMode dispatcherTimer false");
            }

            if (OverlayWatchTimer != null && OverlayWatchTimer.IsEnabled)
            {
                OverlayWatchTimer.IsEnabled = false;
                OverlayWatchTimer = null;
                GlobalFunction.Logger.Info("[SoftwareMode][Closed] MonitorWatchTimer false.");
            }

            // Passing -1 for both sizes to the Win32 function of this name asks Windows to trim
            // the process working set.
            WinAPI.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);

            // Invoke runs synchronously on the application dispatcher, so the canvas children are
            // cleared before the field is set to null below.
            Application.Current.Dispatcher.Invoke(DispatcherPriority.Send, new Action(() =>
            {
                canvas1.Children.Clear();
            }));

            // 释放画布占用的内存
            canvas1 = null;

            // CompactOnce makes the next blocking collection also compact the large object heap;
            // the setting then resets to its default.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode =
                System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;

            // Collect, wait for finalizers, collect again: objects released only when their
            // finalizers run are reclaimed by the second pass.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // Runs last, after the timers, shapes and canvas have been released.
            SetupWallpaper.RefreshDesktop();
            GlobalFunction.Logger.Info("[SoftwareMode][Closed] SoftwareMode Window Closed.");
        }

    }
}
