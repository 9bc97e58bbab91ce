/*
 * Shows a wallpaper window where an image is drawn behind a colored overlay, and the overlay is
 * visible only where a composite of configured sub-images is opaque. The composite is built once
 * in the constructor and used as an opacity mask on the rectangle `sub`. `EC_mode_on` then sets
 * that rectangle's fill to a static color or starts one looping color animation on
 * `AnimationStoryBoard`. A one-second timer pauses the animation while the wallpaper is overlaid
 * and resumes it when it is uncovered. In carousel mode the window fades in when it opens and
 * fades to 0.7 before it closes. The Closed handler releases its visuals and forces garbage
 * collection.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.IO;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Bitmap = System.Drawing.Bitmap;
using Graphics = System.Drawing.Graphics;
using System.Runtime;
namespace AuraWallpaper
{
    /// <summary>
    /// ECmode.xaml 的互動邏輯
    /// </summary>
    public partial class ECmode : System.Windows.Window
    {
        /// <summary>
        /// Polls once a second for an overlay; it is set to null on close once it has been
        /// disabled.
        /// </summary>
        public DispatcherTimer OverlayWatchTimer;

        /// <summary>
        /// Target of every effect: its OpacityMask is the composite image and its Fill is the color
        /// or animated brush.
        /// </summary>
        private System.Windows.Shapes.Rectangle sub = new(); 
        private WallpaperScaler Scaler;
        private nint WallpaperWindowHandle;
        string DeviceName;
        ConfigJsonModel Config;
        string WallpaperPath;
        EffectType effectType;
        /// <summary>
        /// Set only by the fade-out Completed handler, so the second Close call in carousel mode is
        /// not cancelled again.
        /// </summary>
        bool closeStoryBoardCompleted = false;
        Storyboard AnimationStoryBoard = new();
        Storyboard TransitionStoryBoard = new();
        /// <summary>
        /// Starts at -1, which no poll result matches, so the first tick always calls either Stop
        /// or Play; afterwards it holds the last result, so only changes act.
        /// </summary>
        int IsOverLay = -1;

        /// <summary>
        /// The order matters here: `init` or `initMultiGradientWp` must create `sub` before
        /// `EC_mode_on` sets its Fill or starts an animation on it.
        /// </summary>
        public ECmode(WallpaperScaler scaler, string DeviceName, WallpaperModel WallpaperItem, EffectType effectType, bool IsGx550 = false)
        {
            InitializeComponent();
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
            DataContext = this;
            Title = "Aura Wallpaper Service";
            this.DeviceName = DeviceName;
            this.Scaler = scaler;
            Loaded += ECmode_Loaded;
            Closed += ECmode_Closed;
            // EnsureHandle creates the native window before it is shown, so the handle is
            // available for log prefixes and for overlay checks before Loaded.
            WallpaperWindowHandle = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            Config = WallpaperItem.ConfigJson;
            WallpaperPath = WallpaperItem.AWPInfoFolderPath;
            this.effectType = effectType;
            // A direct enum cast, so each WallpaperScaler value must have the same numeric value
            // as the Stretch member it is meant to select.
            vb.Stretch = (Stretch)scaler;

            // Multi-gradient configs nest images in groups per SubImageInfo entry, while normal
            // configs have one image per entry, so each needs its own composite builder.
            if(Config.HasMultiGradientDirection) {
                initMultiGradientWp();      
                GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] EC mode (MultiGradientDirection) on.");
            } else {
                init();
                GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] EC mode (normal) on.");
            }
            
            EC_mode_on();
            // Fading and the Closing interception are wired only in carousel mode; in other modes
            // the window closes at once.
            if (GlobalVariable.CurrentDisplayMode == DisplayMode.Carousel) {
                Closing += Window_Closing;
                BeginFadeinAnimation();
                initFadeoutAnimation();
            }
            // The timer starts last, after the effect is running, so the first pause or resume
            // acts on a storyboard that has already started.
            MonitorWatchTimer();
        }
        /// <summary>
        /// Animates window opacity from 0 to 1 over 2 seconds, starting at once.
        /// </summary>
        private async void BeginFadeinAnimation() {
            DoubleAnimation fadeAnimation = new DoubleAnimation {
                From = 0,
                To = 1,
                BeginTime = TimeSpan.FromSeconds(0),
                Duration = TimeSpan.FromSeconds(2),
            };
            this.BeginAnimation(Window.OpacityProperty, fadeAnimation);
        }
        /// <summary>
        /// Prepares, but does not start, a 1-second fade from opacity 1 to 0.7; `Window_Closing`
        /// begins it.
        /// </summary>
        private void initFadeoutAnimation() {
            DoubleAnimation TransitionAnimation = new DoubleAnimation {
                From = 1,
                To = 0.7,
                BeginTime = TimeSpan.FromSeconds(0),
                Duration = TimeSpan.FromSeconds(1),
            };
            Storyboard.SetTarget(TransitionAnimation, this);
            Storyboard.SetTargetProperty(TransitionAnimation, new PropertyPath("Opacity"));
            TransitionStoryBoard.Children.Add(TransitionAnimation);
            // When the fade finishes, `closeStoryBoard_Completed` marks it done and closes the
            // window again.
            TransitionStoryBoard.Completed += closeStoryBoard_Completed;
        }
        /// <summary>
        /// Draws every loaded image of every group onto one canvas of Pixel_width by Pixel_height,
        /// each at its SubPixel position and size; later images are drawn over earlier ones.
        /// </summary>
        private void initMultiGradientWp() {
            //呼叫ConfigSubGroupImages並將他們逐一組合成一張圖像
            int pixel_width = Config.Pixel_width;
            int Pixel_height = Config.Pixel_height;
            // A new bitmap is fully transparent, so areas that no sub-image covers stay hidden
            // under the opacity mask.
            Bitmap bitmap = new Bitmap(pixel_width, Pixel_height);
            for (int i = 0; i < Config.SubImageInfo.Count; i++)
            {
                var images = GlobalFunction.ConfigSubGroupImages(WallpaperPath, Config.SubImageInfo[i]);
                for(int j = 0; j < Config.SubImageInfo[i].Group.Count; j++)
                {
                    // A sub-image that failed to load is skipped, leaving its area transparent;
                    // the index assumes the returned array has at least Group.Count entries.
                    if (images[j] != null) {
                        using (Graphics g = Graphics.FromImage(bitmap))
                        {
                            g.DrawImage(
                                images[j],
                                Config.SubImageInfo[i].Group[j].SubPixel_X,
                                Config.SubImageInfo[i].Group[j].SubPixel_Y,
                                Config.SubImageInfo[i].Group[j].SubPixel_width,
                                Config.SubImageInfo[i].Group[j].SubPixel_height);
                        }
                        // Each source image is disposed as soon as it has been drawn, because only
                        // the composite is kept.
                        images[j].Dispose();
                    }
                }                
            }
            // The composite becomes an opacity mask, so the Fill shows only through opaque pixels;
            // the transparent Fill is a placeholder until `EC_mode_on` replaces it.
            sub = new()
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

            // The composite is disposed here; this assumes the ImageSource built by
            // BitmapConversion keeps its own copy of the pixels.
            bitmap.Dispose();
        }
        /// <summary>
        /// Same compositing as `initMultiGradientWp`, but image i is placed by SubImageInfo[i], so
        /// the image array and SubImageInfo must line up by index.
        /// </summary>
        private void init() {
            //墊圖矩形的長寬要跟設定檔一致

            //呼叫ConfigSubImages並將他們逐一組合成一張圖像
            int pixel_width = Config.Pixel_width;
            int Pixel_height = Config.Pixel_height;
            Bitmap bitmap = new Bitmap(pixel_width, Pixel_height);
            // Entries may be null when an image fails to load; the loop skips them.
            Bitmap[] images = GlobalFunction.ConfigSubImages(WallpaperPath, Config);
            for (int i = 0; i < images.Length; i++)
            {
                if(images[i] != null) {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    {
                        g.DrawImage(
                            images[i],
                            Config.SubImageInfo[i].SubPixel_X,
                            Config.SubImageInfo[i].SubPixel_Y,
                            Config.SubImageInfo[i].SubPixel_width,
                            Config.SubImageInfo[i].SubPixel_height);
                    }
                    images[i].Dispose();
                }                
            }
            sub = new()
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
        /// Runs after layout, so ActualWidth and the DPI are known when the scale offset is chosen.
        /// </summary>
        private void ECmode_Loaded(object sender, RoutedEventArgs e)
        {
            GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Loaded] ECmode window Loaded.");
            // Needs the handle already created in the constructor.
            WindowOperations.RemoveWindowFromTaskbar(new System.Windows.Interop.WindowInteropHelper(this).Handle);

            string filePath = Path.Combine(WallpaperPath, Config.FileName);

            //Add Offset
            double offset = 1;
            // Uses only the primary screen's pixel width, whatever monitor this window is on.
            int width = System.Windows.Forms.Screen.PrimaryScreen!.Bounds.Width;
            double dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // The offset changes only when the window width exactly equals 3/(dpiScale/0.25) times
            // the screen width; for example at dpiScale 1 this is 0.75 × width, and the offset
            // becomes 4/4 = 1, while at 1.5 it is 0.5 × width with an offset of 4/6 ≈ 0.667.
            if(ActualWidth == 3 / (dpiScale / 0.25) * width) {
                offset = 4 / (dpiScale / 0.25);
            }

            // The offset scales g1 about its center, and only in Fill mode.
            if(this.Scaler == WallpaperScaler.Fill) {
                ScaleTransform scale = new ScaleTransform(offset, offset);
                g1.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                g1.RenderTransform = scale;
            }

            //Window Set!
            bg.Source = BitmapConversion.SetBitmapFromFile(filePath); 
        }

        /// <summary>
        /// Builds keyframes 2 seconds apart: each color is reached at full strength and then faded
        /// to black with the same alpha. With two colors, the frames fall at 2, 4, 6 and 8 seconds.
        /// </summary>
        private void BreathingAnimation(Color[] colorArray) {
            ColorAnimationUsingKeyFrames colorAnimation = new ColorAnimationUsingKeyFrames();

            //動畫執行的SolidColorBrush物件
            SolidColorBrush SolidColorBrush = new SolidColorBrush() { Color = Color.FromArgb(255, 0, 0, 0) };
            string SolidColorBrushName = "SolidColorBrush";
            // The name is registered on this window so the storyboard can find the brush by name
            // when it begins.
            this.RegisterName(SolidColorBrushName, SolidColorBrush);
            sub.Fill = SolidColorBrush;

            double duration = 2;


            //for 迴圈依序設定顏色值keyframe
            for (int i = 0; i < colorArray.Length; i++)
            {
                colorAnimation.KeyFrames.Add(new LinearColorKeyFrame(colorArray[i], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(duration))));
                duration += 2;
                colorAnimation.KeyFrames.Add(new LinearColorKeyFrame(Color.FromArgb(colorArray[i].A, 0, 0, 0), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(duration))));
                duration += 2;
            }

            // The cycle length is fixed at 8 seconds whatever the array length, so keyframes with
            // times past 8 seconds never play before the repeat.
            colorAnimation.Duration = TimeSpan.FromSeconds(8);
            colorAnimation.RepeatBehavior = RepeatBehavior.Forever;
            Storyboard.SetTargetName(colorAnimation, SolidColorBrushName);
            Storyboard.SetTargetProperty(colorAnimation, new PropertyPath(SolidColorBrush.ColorProperty));
            Timeline.SetDesiredFrameRate(AnimationStoryBoard, GlobalVariable.AnimationFPS);
            AnimationStoryBoard.Children.Add(colorAnimation);

            // Begin with isControllable true is required for the later Pause and Resume calls in
            // Stop and Play to affect it.
            AnimationStoryBoard.Begin(this, true);
        }

        /// <summary>
        /// Places one keyframe every 2 seconds starting at 0; with 4 colors they fall at 0, 2, 4
        /// and 6, and the cycle length is 2 × (4 − 1) = 6 seconds.
        /// </summary>
        private void ColorCycleAnimation(Color[] ColorCycleColors) {
            ColorAnimationUsingKeyFrames colorAnimation = new ColorAnimationUsingKeyFrames();

            //動畫執行的SolidColorBrush物件
            SolidColorBrush SolidColorBrush = new SolidColorBrush() { Color = Color.FromArgb(255, 0, 0, 255) };
            string SolidColorBrushName = "SolidColorBrush";
            this.RegisterName(SolidColorBrushName, SolidColorBrush);
            sub.Fill = SolidColorBrush;

            double duration = 0;

            //for 迴圈依序設定顏色值keyframe
            for (int i = 0; i < ColorCycleColors.Length; i++)
            {
                colorAnimation.KeyFrames.Add(new LinearColorKeyFrame(ColorCycleColors[i], KeyTime.FromTimeSpan(TimeSpan.FromSeconds(duration))));
                duration += 2;
            }

            // The length ends exactly on the last keyframe, so each loop jumps from the last color
            // back to the first.
            colorAnimation.Duration = TimeSpan.FromSeconds(2*(ColorCycleColors.Length-1));
            colorAnimation.RepeatBehavior = RepeatBehavior.Forever;
            Storyboard.SetTargetName(colorAnimation, SolidColorBrushName);
            Storyboard.SetTargetProperty(colorAnimation, new PropertyPath(SolidColorBrush.ColorProperty));
            Timeline.SetDesiredFrameRate(AnimationStoryBoard, GlobalVariable.AnimationFPS);
            AnimationStoryBoard.Children.Add(colorAnimation);

            AnimationStoryBoard.Begin(this, true);
        }

        /// <summary>
        /// Loops between two colors; with AutoReverse one full from-to-from cycle lasts twice the
        /// given duration.
        /// </summary>
        private void StrobingAnimation(Color ColorFrom, Color ColorTo, double duration) {
            SolidColorBrush SolidColorBrush = new SolidColorBrush();
            string SolidColorBrushName = "SolidColorBrush";
            this.RegisterName(SolidColorBrushName, SolidColorBrush);
            sub.Fill = SolidColorBrush;

            ColorAnimation colorAnimation = new ColorAnimation
            {
                From = ColorFrom,
                To = ColorTo,
                Duration = new Duration(TimeSpan.FromSeconds(duration)),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
            };
            Storyboard.SetTargetName(colorAnimation, SolidColorBrushName);
            Storyboard.SetTargetProperty(colorAnimation, new PropertyPath(SolidColorBrush.ColorProperty));
            Timeline.SetDesiredFrameRate(AnimationStoryBoard, GlobalVariable.AnimationFPS);
            AnimationStoryBoard.Children.Add(colorAnimation);

            AnimationStoryBoard.Begin(this, true);
        }

        /// <summary>
        /// Chooses the effect once; the theme string selects the TUF palette only when it is
        /// exactly "TUF", and every other value uses the ROG palette.
        /// </summary>
        private void EC_mode_on()
        {
            switch (effectType)
            {
                case EffectType.Static:
                    // Static mode uses only the first palette color and starts no storyboard, so
                    // pause and resume have nothing to act on.
                    sub.Fill = Config.Theme == "TUF" ? new SolidColorBrush(GlobalVariable.TUFColors[0]) : new SolidColorBrush(GlobalVariable.ROGColors[0]);
                    GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] Static mode on.");
                    break;
                case EffectType.Breathing:
                    BreathingAnimation(Config.Theme == "TUF" ? GlobalVariable.TUFColors : GlobalVariable.ROGColors);
                    GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] Breathing mode on.");
                    break;
                case EffectType.Strobing:
                    // With 0.25 s per direction, black and the theme color swap every quarter
                    // second, giving a 0.5 s full cycle.
                    StrobingAnimation(Colors.Black, Config.Theme == "TUF" ? GlobalVariable.TUFColors[0] : GlobalVariable.ROGColors[0], 0.25);
                    GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] Strobing mode on.");
                    break;
                case EffectType.ColorCycle:
                    ColorCycleAnimation(GlobalVariable.ColorCycleColors);
                    GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] Color_Cycle mode on.");
                    break;
                // An unknown effect leaves the Fill transparent, so only the background image
                // shows.
                default:
                    GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] Error......");
                    break;
            }
        }

        /// <summary>
        /// Send priority puts each tick ahead of other dispatcher work.
        /// </summary>
        private void MonitorWatchTimer() {
            OverlayWatchTimer = new DispatcherTimer(DispatcherPriority.Send);
            OverlayWatchTimer.Tick += OverlayWatchTimer_Tick;
            OverlayWatchTimer.Interval = TimeSpan.FromMilliseconds(1000);
            OverlayWatchTimer.IsEnabled = true;
        }
        /// <summary>
        /// An isOverlaid value of 1 pauses the animation; any other value resumes it.
        /// </summary>
        private void OverlayWatchTimer_Tick(object? sender, EventArgs e) {
            (string windowName, int isOverlaid) = WindowOperations.IsWallpaperOverLayed(WallpaperWindowHandle);
            if(IsOverLay != isOverlaid) {
                if(isOverlaid == 1) {
                    //Pause Animation
                    GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}]OverLay Window Name: " + windowName);
                    GlobalFunction.Logger.Info(DeviceName+" Pause");
                    Stop();
                } else {
                    //Resume Animation
                    GlobalFunction.Logger.Info(DeviceName + " Resume");
                    Play();
                }
            }
            // Stored after acting, so each state change is handled once.
            IsOverLay = isOverlaid;
        }
        /// <summary>
        /// Pausing uses this window as the control scope, which must match the one given to Begin.
        /// </summary>
        public void Stop() {
            AnimationStoryBoard.Pause(this);
        }
        /// <summary>
        /// Resuming a storyboard that is not paused leaves it running as it was.
        /// </summary>
        public void Play() {
            AnimationStoryBoard.Resume(this);
        }
        public void Pause() {
            //暫停用的
            Stop();
        }
        /// <summary>
        /// The first close in carousel mode is cancelled and starts the fade-out instead; the real
        /// close follows when the fade completes.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e) {
            if (GlobalVariable.CurrentDisplayMode == DisplayMode.Carousel && !closeStoryBoardCompleted) {
                GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Closing] closeStoryBoard not Completed");
                TransitionStoryBoard.Begin();
                e.Cancel = true;
            }
        }
        /// <summary>
        /// Setting the flag before Close lets `Window_Closing` let this second close through.
        /// </summary>
        private void closeStoryBoard_Completed(object sender, EventArgs e) {
            GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][closeStoryBoard_Completed] closeStoryBoard_Completed.");
            closeStoryBoardCompleted = true;
            Close();
        }
        /// <summary>
        /// Releases the window's visuals and animations and tries to give memory back to the
        /// system.
        /// </summary>
        private void ECmode_Closed(object sender, EventArgs e)
        {
            sub = null;
            // The timer is stopped and cleared only while enabled, so a second pass does nothing.
            if (OverlayWatchTimer != null && OverlayWatchTimer.IsEnabled == true) {
                OverlayWatchTimer.IsEnabled = false;
                OverlayWatchTimer = null;
                GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Closed] MonitorWatchTimer false.");
            }
            // -1 for both sizes asks Windows to trim the process's working set.
            WinAPI.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);

            canvas1.Children.Clear();
            AnimationStoryBoard.Children.Clear();
            AnimationStoryBoard = null!;
            canvas1 = null!;
            // Compacts the large object heap on the next full collection; the second Collect
            // reclaims objects whose finalizers have just run.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            
            // Refreshes the desktop so that no frame of this window is left on screen.
            SetupWallpaper.RefreshDesktop();

            GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Closed] ECmode window closed.");
            bg.Source = null;
        }
    }
}
