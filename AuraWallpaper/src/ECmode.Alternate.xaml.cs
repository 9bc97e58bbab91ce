/*
 * Shows a wallpaper image with a colored lighting layer on top, where the layer's shape comes from
 * sub-images listed in the wallpaper config. The sub-images are drawn into one bitmap that becomes
 * the opacity mask of a rectangle, and the rectangle's fill is set or animated according to the
 * chosen effect through a single shared storyboard. A one-second timer checks whether another
 * window covers the wallpaper and pauses or resumes that storyboard when the state changes. In
 * carousel mode the window fades in, and its first close is cancelled so a short fade-out can run,
 * after which it closes for real. Closing stops the timer, drops the canvas and storyboard, forces
 * a garbage collection and refreshes the desktop.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Forms;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Stretch = System.Windows.Media.Stretch;

namespace AuraWallpaper
{
    public partial class ECmode : Window
    {
        /// <summary>
        /// Created in MonitorWatchTimer, then disabled and set to null in ECmode_Closed.
        /// </summary>
        public DispatcherTimer OverlayWatchTimer;
        WallpaperScaler Scaler;
        /// <summary>
        /// Taken from EnsureHandle in the constructor, so the window has a handle for overlay
        /// checks before it is shown.
        /// </summary>
        IntPtr WallpaperWindowHandle;
        string DeviceName;

        private ConfigJsonModel Config;
        private string WallpaperPath;
        private EffectType effectType;
        /// <summary>
        /// Stays false until the fade-out storyboard completes. Window_Closing cancels every close
        /// while it is false.
        /// </summary>
        private bool closeStoryBoardCompleted = false;

        /// <summary>
        /// The mask rectangle must be built before EC_mode_on runs. Both init methods replace sub
        /// with a new rectangle and add it to the canvas, so a fill set earlier would land on a
        /// rectangle that is never displayed.
        /// </summary>
        public ECmode(WallpaperScaler scaler, string DeviceName, WallpaperModel WallpaperItem, EffectType effectType, bool IsGx550 = false)
        {
            InitializeComponent();
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
            DataContext = this;
            Title = "Aura Wallpaper Service";
            this.DeviceName = DeviceName;
            Scaler = scaler;
            Loaded += ECmode_Loaded;
            Closed += ECmode_Closed;
            WallpaperWindowHandle = new WindowInteropHelper(this).EnsureHandle();

            Config = WallpaperItem.ConfigJson;
            WallpaperPath = WallpaperItem.AWPInfoFolderPath;

            this.effectType = effectType;

            // Casts the scaler value straight to Stretch, so the two enums' numeric values must
            // line up.
            vb.Stretch = (Stretch)scaler;

            // Configs with grouped sub-images are read through SubImageInfo[i].Group. The others
            // treat each SubImageInfo entry as a single image.
            if (Config.HasMultiGradientDirection)
            {
                initMultiGradientWp();
                GlobalFunction.Logger.Info("[ECmode][Animation] EC mode (MultiGradientDirection) on.");
            }
            else
            {
                init();
                GlobalFunction.Logger.Info("[ECmode][Animation] EC mode (normal) on.");
            }

            EC_mode_on();

            MonitorWatchTimer();

            // Both fade animations and the Closing handler exist only in carousel mode.
            if (GlobalVariable.CurrentDisplayMode == DisplayMode.Carousel)
            {
                this.Closing += Window_Closing;

                BeginFadeinAnimation();
                initFadeoutAnimation();
            }
        }

        private void BeginFadeinAnimation()
        {
            // Animates the window's own opacity from 0 to 1 over two seconds, without a
            // storyboard.
            DoubleAnimation fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                BeginTime = TimeSpan.FromSeconds(0),
                Duration = TimeSpan.FromSeconds(2)
            };
            BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Builds the fade-out but does not start it. Window_Closing starts it, and its Completed
        /// event closes the window for real.
        /// </summary>
        private void initFadeoutAnimation()
        {
            var transitionAnimation = new DoubleAnimation
            {
                From = 1.0,
                To = 0.7,
                BeginTime = TimeSpan.FromSeconds(0),
                Duration = TimeSpan.FromSeconds(1)
            };
            Storyboard.SetTarget(transitionAnimation, this);
            Storyboard.SetTargetProperty(transitionAnimation, new PropertyPath(OpacityProperty));
            TransitionStoryBoard.Children.Add(transitionAnimation);
            TransitionStoryBoard.Completed += closeStoryBoard_Completed;
        }

        /// <summary>
        /// Composes all groups into one canvas-sized bitmap. Subgroup bitmap j is drawn at the
        /// rectangle of Group[j] and disposed right after. Pixels that no sub-image covers stay
        /// transparent, so the light fill does not show there.
        /// </summary>
        private void initMultiGradientWp()
        {
            int w = Config.Pixel_width;
            int h = Config.Pixel_height;
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(w, h);

            for (int i = 0; i < Config.SubImageInfo.Count; i++)
            {
                System.Drawing.Bitmap[] subGroupImage = GlobalFunction.ConfigSubGroupImages(WallpaperPath, Config.SubImageInfo[i]);
                for (int j = 0; j < Config.SubImageInfo[i].Group.Count; j++)
                {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                    {
                        g.DrawImage(subGroupImage[j],
                            Config.SubImageInfo[i].Group[j].SubPixel_X,
                            Config.SubImageInfo[i].Group[j].SubPixel_Y,
                            Config.SubImageInfo[i].Group[j].SubPixel_width,
                            Config.SubImageInfo[i].Group[j].SubPixel_height);
                    }
                    subGroupImage[j].Dispose();
                }
            }

            // The mask's alpha decides where the fill color appears. The fill stays transparent
            // until EC_mode_on assigns a color or an animated brush.
            sub = new System.Windows.Shapes.Rectangle
            {
                OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(bitmap)),
                Fill = new SolidColorBrush(Colors.Transparent),
                Width = Config.Pixel_width,
                Height = Config.Pixel_height
            };
            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;

            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;
            canvas1.Children.Add(sub);
            bitmap.Dispose();
        }

        /// <summary>
        /// Flat version of initMultiGradientWp. SubImage[i] is placed using SubImageInfo[i], so the
        /// loaded array must not be longer than SubImageInfo.
        /// </summary>
        private void init()
        {
            int w = Config.Pixel_width;
            int h = Config.Pixel_height;
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(w, h);

            System.Drawing.Bitmap[] SubImage = GlobalFunction.ConfigSubImages(WallpaperPath, Config);
            for (int i = 0; i < SubImage.Length; i++)
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap))
                {
                    g.DrawImage(SubImage[i],
                        Config.SubImageInfo[i].SubPixel_X,
                        Config.SubImageInfo[i].SubPixel_Y,
                        Config.SubImageInfo[i].SubPixel_width,
                        Config.SubImageInfo[i].SubPixel_height);
                }
                SubImage[i].Dispose();
            }

            sub = new System.Windows.Shapes.Rectangle
            {
                OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(bitmap)),
                Fill = new SolidColorBrush(Colors.Transparent),
                Width = Config.Pixel_width,
                Height = Config.Pixel_height
            };
            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;

            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;
            canvas1.Children.Add(sub);
            bitmap.Dispose();
        }

        /// <summary>
        /// Computes a scale for g1, applies it only when Scaler is the default value, and then
        /// loads the background image from Config.FileName in the wallpaper folder.
        /// </summary>
        private void ECmode_Loaded(object sender, RoutedEventArgs e)
        {
            GlobalFunction.Logger.Info("[ECmode][Loaded] ECmode window Loaded.");
            WindowOperations.RemoveWindowFromTaskbar(new WindowInteropHelper(this).Handle);
            string filePath = System.IO.Path.Combine(WallpaperPath, Config.FileName);
            double scaleFactor = 1;
            // Uses the primary screen's width, whichever monitor this window is on.
            var screenWidth = Screen.PrimaryScreen.Bounds.Width;
            double dpiX = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // scaleFactor stays 1 unless the actual width equals exactly 3 / (dpiX / 0.25) times
            // the primary screen width. For example, at dpiX 1 on a 1920 wide screen that width is
            // 1440, and the factor becomes 4 / 4 = 1.
            if (ActualWidth == 3 / (dpiX / 0.25) * screenWidth) scaleFactor = 4 / (dpiX / 0.25);

            // default(WallpaperScaler) is the enum's zero value. For any other scaler, only the
            // Viewbox stretch set in the constructor applies.
            if (Scaler == default(WallpaperScaler))
            {
                ScaleTransform scale = new ScaleTransform(scaleFactor, scaleFactor);
                g1.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                g1.RenderTransform = scale;
            }
            bg.Source = BitmapConversion.SetBitmapFromFile(filePath);
        }

        /// <summary>
        /// Placeholder only. The init methods replace it with the masked rectangle.
        /// </summary>
        System.Windows.Shapes.Rectangle sub = new System.Windows.Shapes.Rectangle();
        /// <summary>
        /// Shared by every animated effect. Stop and Play pause and resume it, and ECmode_Closed
        /// clears it and sets it to null.
        /// </summary>
        Storyboard AnimationStoryBoard = new Storyboard();
        Storyboard TransitionStoryBoard = new Storyboard();

        /// <summary>
        /// Each color gets two keyframes: the color itself, then black with that color's alpha,
        /// spaced two seconds apart. For two colors that gives color0 at 2s, black at 4s, color1 at
        /// 6s and black at 8s. Before 2s the brush fades from its starting opaque black. The
        /// duration is fixed at 8 seconds whatever the array length.
        /// </summary>
        void BreathingAnimation(Color[] colorArray) {
            ColorAnimationUsingKeyFrames animation = new ColorAnimationUsingKeyFrames();
            SolidColorBrush solidBrush = new SolidColorBrush { Color = Color.FromArgb(255, 0, 0, 0) };
            string brushName = "SolidColorBrush";
            // Storyboard.SetTargetName finds the brush by this name in the window's namescope. All
            // three effect methods register the same name, so only one of them can run per window.
            // EC_mode_on, called once from the constructor, is their only caller.
            RegisterName(brushName, solidBrush);
            sub.Fill = solidBrush;

            double sec = 2;
            for (int i = 0; i < colorArray.Length; i++)
            {
                animation.KeyFrames.Add(new LinearColorKeyFrame(colorArray[i], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(sec))));
                sec += 2;
                animation.KeyFrames.Add(new LinearColorKeyFrame(Color.FromArgb(colorArray[i].A, 0, 0, 0), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(sec))));
                sec += 2;
            }
            animation.Duration = TimeSpan.FromSeconds(8);
            animation.RepeatBehavior = RepeatBehavior.Forever;

            Storyboard.SetTargetName(animation, brushName);
            Storyboard.SetTargetProperty(animation, new PropertyPath(System.Windows.Media.SolidColorBrush.ColorProperty));

            Timeline.SetDesiredFrameRate(AnimationStoryBoard, GlobalVariable.AnimationFPS);
            AnimationStoryBoard.Children.Add(animation);
            // Begin(this, true) resolves the name against this window and makes the storyboard
            // controllable, which the Pause and Resume calls in Stop and Play need.
            AnimationStoryBoard.Begin(this, true);
        }

        /// <summary>
        /// Keyframes fall at 0, 2, 4 seconds and so on. The duration 2 * (n - 1) ends each cycle
        /// exactly on the last color. With four colors, the keyframes are at 0, 2, 4 and 6 seconds
        /// and the cycle lasts 6 seconds.
        /// </summary>
        void ColorCycleAnimation(Color[] ColorCycleColors)
        {
            ColorAnimationUsingKeyFrames animation = new ColorAnimationUsingKeyFrames();
            SolidColorBrush solidBrush = new SolidColorBrush { Color = Color.FromArgb(255, 0, 0, 255) };
            string brushName = "SolidColorBrush";
            RegisterName(brushName, solidBrush);
            sub.Fill = solidBrush;

            double sec = 0;
            for (int i = 0; i < ColorCycleColors.Length; i++)
            {
                animation.KeyFrames.Add(new LinearColorKeyFrame(ColorCycleColors[i], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(sec))));
                sec += 2;
            }
            animation.Duration = TimeSpan.FromSeconds(2 * (ColorCycleColors.Length - 1));
            animation.RepeatBehavior = RepeatBehavior.Forever;

            Storyboard.SetTargetName(animation, brushName);
            Storyboard.SetTargetProperty(animation, new PropertyPath(System.Windows.Media.SolidColorBrush.ColorProperty));

            Timeline.SetDesiredFrameRate(AnimationStoryBoard, GlobalVariable.AnimationFPS);
            AnimationStoryBoard.Children.Add(animation);
            AnimationStoryBoard.Begin(this, true);
        }

        /// <summary>
        /// AutoReverse makes each flash go ColorFrom to ColorTo and back. With the 0.25 passed by
        /// EC_mode_on, one full flash takes 0.5 seconds.
        /// </summary>
        void StrobingAnimation(Color ColorFrom, Color ColorTo, double duration)
        {
            SolidColorBrush solidBrush = new SolidColorBrush();
            string brushName = "SolidColorBrush";
            RegisterName(brushName, solidBrush);
            sub.Fill = solidBrush;

            ColorAnimation animation = new ColorAnimation
            {
                From = ColorFrom,
                To = ColorTo,
                Duration = new System.Windows.Duration(TimeSpan.FromSeconds(duration)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };

            Storyboard.SetTargetName(animation, brushName);
            Storyboard.SetTargetProperty(animation, new PropertyPath(System.Windows.Media.SolidColorBrush.ColorProperty));

            Timeline.SetDesiredFrameRate(AnimationStoryBoard, GlobalVariable.AnimationFPS);
            AnimationStoryBoard.Children.Add(animation);
            AnimationStoryBoard.Begin(this, true);
        }

        /// <summary>
        /// A theme of "TUF" picks TUFColors, and any other theme picks ROGColors. Color cycle
        /// ignores the theme. Static sets a plain brush and starts no storyboard, so pausing and
        /// resuming change nothing visible for it.
        /// </summary>
        private void EC_mode_on()
        {
            switch (effectType)
            {
                case EffectType.Static:
                    sub.Fill = (Config.Theme == "TUF" ?
                        new SolidColorBrush(GlobalVariable.TUFColors[0]) :
                        new SolidColorBrush(GlobalVariable.ROGColors[0]));

                    GlobalFunction.Logger.Info("[ECmode][Animation] Static mode on.");
                    break;

                case EffectType.Breathing:
                    BreathingAnimation(Config.Theme == "TUF" ?
                        GlobalVariable.TUFColors :
                        GlobalVariable.ROGColors);

                    GlobalFunction.Logger.Info("[ECmode][Animation] Breathing mode on.");
                    break;

                case EffectType.Strobing:
                    StrobingAnimation(
                        Colors.Black,
                        Config.Theme == "TUF" ?
                        GlobalVariable.TUFColors[0] :
                        GlobalVariable.ROGColors[0],
                        0.25);

                    GlobalFunction.Logger.Info("[ECmode][Animation] Strobing mode on.");
                    break;

                case EffectType.ColorCycle:
                    ColorCycleAnimation(GlobalVariable.ColorCycleColors);

                    GlobalFunction.Logger.Info("[ECmode][Animation] Color_Cycle mode on.");
                    break;

                default:
                    GlobalFunction.Logger.Info("[ECmode][Animation] Error......");
                    break;
            }
        }

        /// <summary>
        /// Starts at -1, so the first tick whose result differs from -1 triggers Stop or Play.
        /// </summary>
        private int IsOverLay = -1;
        private void MonitorWatchTimer()
        {
            // Send priority runs ticks ahead of other queued dispatcher work, on the window's
            // thread, where the storyboard can be reached.
            OverlayWatchTimer = new DispatcherTimer(DispatcherPriority.Send);
            OverlayWatchTimer.Tick += OverlayWatchTimer_Tick;
            OverlayWatchTimer.Interval = TimeSpan.FromMilliseconds(1000);
            OverlayWatchTimer.IsEnabled = true;
        }

        private void OverlayWatchTimer_Tick(object sender, EventArgs e)
        {
            // Only isOverlaid decides the state. The first tuple value is used only for logging.
            var (windowName, isOverlaid) = WindowOperations.IsWallpaperOverLayed(WallpaperWindowHandle);

            // Acts only when the state changes, so Pause or Resume is not reissued every second.
            if (IsOverLay != isOverlaid)
            {
                // A result of 1 means covered. Any other value resumes the animation.
                if (isOverlaid == 1)
                {
                    GlobalFunction.Logger.Info("OverLay Window Name: " + windowName);
                    GlobalFunction.Logger.Info(DeviceName + " Pause");
                    this.Stop();
                }
                else
                {
                    GlobalFunction.Logger.Info(DeviceName + " Resume");
                    this.Play();
                }
            }
            IsOverLay = isOverlaid;
        }

        /// <summary>
        /// Pause and Resume must name the same element passed to Begin, which is this window.
        /// </summary>
        public void Stop()
        { AnimationStoryBoard.Pause(this); }
        public void Play()
        { AnimationStoryBoard.Resume(this); }
        /// <summary>
        /// Same as Stop.
        /// </summary>
        public void Pause()
        {
            Stop();
        }

        /// <summary>
        /// First close: the close is cancelled and the fade-out starts. When the fade-out
        /// completes, closeStoryBoard_Completed sets the flag and calls Close again, and that call
        /// passes through.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (GlobalVariable.CurrentDisplayMode == DisplayMode.Carousel)
            {
                if (!this.closeStoryBoardCompleted)
                {
                    GlobalFunction.Logger.Info("[ECRainbowMode][Closing] closeStoryBoard not Completed");
                    // Needs no containing element, because initFadeoutAnimation targets the window
                    // directly with SetTarget.
                    TransitionStoryBoard.Begin();
                    e.Cancel = true;
                }
            }
        }

        private void closeStoryBoard_Completed(object sender, EventArgs e)
        {
            this.closeStoryBoardCompleted = true;
            this.Close();
        }

        /// <summary>
        /// The timer is stopped before AnimationStoryBoard is set to null, so no later tick calls
        /// Pause on a null storyboard.
        /// </summary>
        private void ECmode_Closed(object sender, EventArgs e)
        {
            this.sub = null;
            if (OverlayWatchTimer != null && OverlayWatchTimer.IsEnabled)
            {
                OverlayWatchTimer.IsEnabled = false;
                OverlayWatchTimer = null;
                GlobalFunction.Logger.Info("[ECmode][Closed] MonitorWatchTimer false.");
            }

            // Passing -1 twice to the Win32 call of this name asks Windows to trim the process
            // working set.
            WinAPI.SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);

            this.canvas1.Children.Clear();
            this.AnimationStoryBoard.Children.Clear();
            this.AnimationStoryBoard = null;
            this.canvas1 = null;

            // CompactOnce applies to the next full blocking collection. The second Collect
            // reclaims objects released by the finalizers that ran in between.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            // Runs after the window has closed, so the desktop is redrawn without it.
            SetupWallpaper.RefreshDesktop();
            GlobalFunction.Logger.Info("[ECmode][Closed] ECmode window closed.");

            bg.Source = null;
        }
    }
}
