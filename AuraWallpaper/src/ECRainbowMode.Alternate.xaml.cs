/*
 * Shows an animated rainbow wallpaper window. The constructor builds masked rectangles on canvas1
 * from the wallpaper's sub-images, fills them with gradient brushes and starts one endlessly
 * repeating storyboard that moves the gradient stop colors one step every 0.25 seconds. The config
 * picks the layout: a typical 16-area name or one other specific name gets a single composite
 * rectangle with a linear or radial brush, a config with several gradient directions gets one
 * rectangle per group member, and any other config gets one rectangle per sub-image. Each init
 * method must run before its animation method, because the animation writes brushes into the sub
 * array the init method fills. A one-second timer polls whether another window covers the
 * wallpaper and stops or restarts the storyboard when that changes. In carousel mode the window
 * fades in and holds its first close until a fade-out finishes; when it closes, it is torn down
 * and a garbage collection is forced.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace AuraWallpaper
{
    public partial class ECRainbowMode : Window
    {
        /// <summary>
        /// Created and started by MonitorWatchTimer in the constructor; stopped and set to null in
        /// ECRainbowMode_Closed.
        /// </summary>
        public DispatcherTimer OverlayWatchTimer;


        /// <summary>
        /// Holds every color animation for the active layout. It is begun controllable with this
        /// window as containing object, so Stop(this) and Begin(this, true) can halt or restart it
        /// later. Set to null when the window closes.
        /// </summary>
        Storyboard AnimationStoryBoard = new Storyboard();
        /// <summary>
        /// Fade-out used only in carousel mode; its Completed handler performs the real close.
        /// </summary>
        Storyboard TransitionStoryBoard = new Storyboard();

        private WallpaperScaler Scaler;

        /// <summary>
        /// Shape depends on the init method: 1x1 for the composite layouts, one row per area with
        /// one cell per group member for multi-gradient, and one single-cell row per sub-image for
        /// the default layout (null where that image failed to load).
        /// </summary>
        private Rectangle[][] sub;

        /// <summary>
        /// Obtained in the constructor before the window is shown, so the overlay check has a
        /// handle from its first tick.
        /// </summary>
        private IntPtr WallpaperWindowHandle;
        private string DeviceName;

        /// <summary>
        /// Last result of the overlay check. Starting at -1 makes the first tick count as a change,
        /// so that tick either stops or restarts the storyboard.
        /// </summary>
        private int IsOverLay = -1;

        private ConfigJsonModel Config;
        private string WallpaperPath;


        /// <summary>
        /// Set only when the fade-out completes; it lets the second close pass through
        /// Window_Closing.
        /// </summary>
        private bool closeStoryBoardCompleted = false;


        public ECRainbowMode(WallpaperScaler scaler,string DeviceName, WallpaperModel WallpaperItem)
        {
            InitializeComponent();

            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

            this.DataContext = this;

            Title = "Aura Wallpaper Service";

            this.DeviceName = DeviceName;

            Scaler = scaler;

            Loaded += ECRainbowMode_Loaded;
            Closed += ECRainbowMode_Closed;

            // EnsureHandle creates the Win32 window now rather than at Show, so
            // WallpaperWindowHandle is valid for the timer started below.
            WallpaperWindowHandle = new WindowInteropHelper(this).EnsureHandle();

            Config = WallpaperItem.ConfigJson;
            WallpaperPath = WallpaperItem.AWPInfoFolderPath;

            // Two colors per area, shared through GlobalVariable; for example 16 areas give 32
            // colors. Every animation below steps through this list, so one full cycle lasts Count
            // * 0.25 seconds, which is 8 seconds for 32 colors.
            GlobalVariable.RainbowColorsList = ColorUtils.RainbowColorsGenerator(Config.SubImageInfo.Count * 2);

            // The enum cast converts by underlying value, so each WallpaperScaler member must
            // share its numeric value with the matching Stretch member.
            vb.Stretch = (Stretch)Scaler;

            // Each branch builds sub first and then animates it. The animation methods index sub
            // in the shape their own init method produced, so each pair must stay together.
            if (GlobalFunction.IsTypical16AreasWallPaper(Config.Name))
            {
                initTypicalWp();
                TypicalRainbow();
                GlobalFunction.Logger.Info("[ECmode][Animation] Rainbow mode (Typical) on.");
            }
            else if (Config.Name == "Zephyrus G14")
            {
                initTypicalWp();
                RadialRainbow();
                GlobalFunction.Logger.Info("[ECmode][Animation] Rainbow mode (Special case) on.");
            }
            else if (Config.HasMultiGradientDirection)
            {
                initMultiGradientWp();
                MultiGradientRainbow();
                GlobalFunction.Logger.Info("[ECmode][Animation] Rainbow mode (MultiGradientDirection) on.");
            }
            else
            {
                initNewWp();
                RainbowNew();
                GlobalFunction.Logger.Info("[ECmode][Animation] Rainbow mode (New) on.");
            }

            // Starts the overlay polling at once, before the window is shown.
            MonitorWatchTimer();

            // Closing is hooked only here, so outside carousel mode a close goes straight through
            // without the fade-out.
            if (GlobalVariable.CurrentDisplayMode == DisplayMode.Carousel)
            {
                Closing += Window_Closing;
                BeginFadeinAnimation();
                initFadeoutAnimation();
            }
        }


        /// <summary>
        /// Animates Opacity directly rather than through a storyboard, from fully transparent to
        /// opaque over two seconds.
        /// </summary>
        private void BeginFadeinAnimation()
        {
                DoubleAnimation animation = new DoubleAnimation
                {
                    From = 0.0,
                    To = 1.0,
                    BeginTime = TimeSpan.FromSeconds(0.0),
                    Duration = TimeSpan.FromSeconds(2.0)
                };
                BeginAnimation(OpacityProperty, animation);
        }


        /// <summary>
        /// Builds, but does not start, the fade from 1.0 to 0.7 opacity over one second;
        /// Window_Closing begins it.
        /// </summary>
        private void initFadeoutAnimation()
        {
            DoubleAnimation animation = new DoubleAnimation()
            {
                From = 1.0,
                To = 0.7,
                BeginTime = TimeSpan.FromSeconds(0.0),
                Duration = TimeSpan.FromSeconds(1)
            };

            // The target is set as an object rather than by name, so TransitionStoryBoard.Begin()
            // needs no containing element or name scope.
            Storyboard.SetTarget(animation, this);
            Storyboard.SetTargetProperty(animation, new PropertyPath("Opacity"));


            TransitionStoryBoard.Children.Add(animation);


            TransitionStoryBoard.Completed += closeStoryBoard_Completed;
        }


        /// <summary>
        /// Draws every sub-image at its configured position and size onto one bitmap of the full
        /// wallpaper size. That bitmap becomes the opacity mask of a single rectangle, so one brush
        /// paints all areas and shows only where the sub-images are opaque.
        /// </summary>
        private void initTypicalWp()
        {
            int w = Config.Pixel_width;
            int h = Config.Pixel_height;

            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(w, h);

            // One row with one cell; TypicalRainbow and RadialRainbow read only sub[0][0].
            sub = new Rectangle[1][];
            System.Drawing.Bitmap[] configSubImages = GlobalFunction.ConfigSubImages(WallpaperPath, Config);
            for (int q = 0; q < configSubImages.Length; ++q)
            {
                using (var graphic = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphic.DrawImage(configSubImages[q], Config.SubImageInfo[q].SubPixel_X, Config.SubImageInfo[q].SubPixel_Y, Config.SubImageInfo[q].SubPixel_width, Config.SubImageInfo[q].SubPixel_height);
                }
                // Each sub-image is disposed as soon as it has been drawn onto the composite.
                configSubImages[q].Dispose();
            }

            sub[0] = new Rectangle[] {
                    new Rectangle(){
                        // The transparent fill is a placeholder; the animation method replaces it
                        // with the gradient brush.
                        OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(bitmap)),
                        Fill =  new SolidColorBrush(Colors.Transparent),
                        Width = Config.Pixel_width,
                        Height= Config.Pixel_height,
                } };
            // Turns off edge anti-aliasing for this rectangle.
            sub[0][0].SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
            // The canvas and background image take the wallpaper's pixel size, so sub-image
            // coordinates line up with bg.
            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;
            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;
            canvas1.Children.Add(sub[0][0]);
            // Disposed only after the mask has been built from it.
            bitmap.Dispose();
        }

        private void initMultiGradientWp()
        {
            // One row per area and one cell per group member. MultiGradientRainbow relies on
            // sub[i][j] matching SubImageInfo[i].Group[j].
            sub = new Rectangle[Config.SubImageInfo.Count][];
            for (int i = 0; i < Config.SubImageInfo.Count; ++i)
            {
                // Row length equals the group size; each cell gets its own sub-group image and
                // position.
                sub[i] = new Rectangle[Config.SubImageInfo[i].Group.Count];

                System.Drawing.Bitmap[] configSubGroupImages = GlobalFunction.ConfigSubGroupImages(WallpaperPath, Config.SubImageInfo[i]);
                for (int j = 0; j < Config.SubImageInfo[i].Group.Count; ++j)
                {
                    // The fill color is a placeholder until MultiGradientRainbow assigns the
                    // gradient brush to this cell.
                    sub[i][j] = new Rectangle()
                    {
                        OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(configSubGroupImages[j])),
                        Fill = new SolidColorBrush(ColorUtils.HexToColor("#C0ff0050")),
                        Width = configSubGroupImages[j].Width,
                        Height = configSubGroupImages[j].Height,
                    };
                    sub[i][j].SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
                    Canvas.SetLeft(sub[i][j], Config.SubImageInfo[i].Group[j].SubPixel_X);
                    Canvas.SetTop(sub[i][j], Config.SubImageInfo[i].Group[j].SubPixel_Y);
                    canvas1.Children.Add(sub[i][j]);
                    // Each group image is disposed once its rectangle has been made.
                    configSubGroupImages[j].Dispose();
                }
            }
            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;
            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;
        }


        /// <summary>
        /// One rectangle per sub-image, masked by that image and placed at SubImageInfo[i]'s
        /// position. The sub-image array and SubImageInfo must therefore share order.
        /// </summary>
        private void initNewWp()
        {
            System.Drawing.Bitmap[] configSubImages = GlobalFunction.ConfigSubImages(WallpaperPath, Config);
            sub = new Rectangle[configSubImages.Length][];
            for (int i = 0; i < configSubImages.Length; ++i)
            {
                // A sub-image that failed to load leaves its row of sub null; RainbowNew skips it.
                if (configSubImages[i] == null) continue;
                sub[i] = new Rectangle[1];
                // Fill stays null until RainbowNew assigns a brush; pixel snapping and layout
                // rounding keep the rectangle on whole pixels.
                sub[i][0] = new Rectangle()
                {
                    OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(configSubImages[i])),
                    Fill = null,
                    Width = configSubImages[i].Width,
                    Height = configSubImages[i].Height,
                    SnapsToDevicePixels = true,
                    UseLayoutRounding = true
                };
                sub[i][0].SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
                Canvas.SetLeft(sub[i][0], Config.SubImageInfo[i].SubPixel_X);
                Canvas.SetTop(sub[i][0], Config.SubImageInfo[i].SubPixel_Y);
                canvas1.Children.Add(sub[i][0]);
                configSubImages[i].Dispose();
            }
            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;
            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;
        }


        /// <summary>
        /// Runs after layout, so ActualWidth and the DPI are known. It applies the optional scale
        /// and then loads the background image.
        /// </summary>
        private void ECRainbowMode_Loaded(object sender, RoutedEventArgs e)
        {
            GlobalFunction.Logger.Info("[ECmode][Loaded] ECmode window Loaded.");

            // Keeps the wallpaper window off the taskbar.
            WindowOperations.RemoveWindowFromTaskbar(new WindowInteropHelper(this).Handle);

            string imgpath = System.IO.Path.Combine(WallpaperPath, Config.FileName);

            // Worked example: at DpiScaleX 1.0 the divisor scalingFactor / 0.25 is 4, so the check
            // is ActualWidth == 0.75 * screenWidth and the scale is 4 / 4 = 1. At 1.5 the divisor
            // is 6, the check is ActualWidth == 0.5 * screenWidth and the scale is about 0.667.
            // The comparison is exact, so any other width leaves scale at 1.
            double scale = 1;
            double screenWidth = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            double scalingFactor = dpi.DpiScaleX;
            if (this.ActualWidth == 3.0 / (scalingFactor / 0.25) * screenWidth)
            {
                scale = 4.0 / (scalingFactor / 0.25);
            }


            // Only Fill mode applies the scale, centred on g1 through origin (0.5, 0.5).
            if (Scaler == WallpaperScaler.Fill)
            {
                ScaleTransform scaleTransform1 = new ScaleTransform(scale, scale);
                g1.RenderTransformOrigin = new Point(0.5, 0.5);
                g1.RenderTransform = scaleTransform1;
            }


            // Loaded last, from WallpaperPath combined with Config.FileName.
            bg.Source = BitmapConversion.SetBitmapFromFile(imgpath);
        }

        /// <summary>
        /// Animates a horizontal gradient across the single composite rectangle. Area i owns the
        /// part of the brush between offsets 0.0625 * i and 0.0625 * (i + 1), so 16 areas cover 0
        /// to 1.
        /// </summary>
        private void TypicalRainbow()
        {
            // RegisterName writes into this fresh name scope, and AnimationStoryBoard.Begin(this,
            // true) looks the stop names up in it.
            System.Windows.NameScope.SetNameScope(this, new NameScope());

            LinearGradientBrush gradientBrush = new LinearGradientBrush();
            sub[0][0].Fill = gradientBrush;
            // Relative coordinates running from the right edge to the left, so offset 0 lies at
            // the right.
            gradientBrush.StartPoint = new Point(1, 0.5);
            gradientBrush.EndPoint = new Point(0, 0.5);

            double colorChangeSeconds = 0.25;
            for (int i = 0; i < Config.SubImageInfo.Count; ++i)
            {
                // Area i's second stop and area i + 1's first stop share both offset and color
                // index i + 1, so neighbouring bands meet without a jump. For example, at i = 2
                // the stops sit at 0.125 and 0.1875.
                GradientStop stop1 = new GradientStop(GlobalVariable.RainbowColorsList[i % GlobalVariable.RainbowColorsList.Count], 0.0625 * i);
                GradientStop stop2 = new GradientStop(GlobalVariable.RainbowColorsList[(i + 1) % GlobalVariable.RainbowColorsList.Count], 0.0625 * (i + 1));

                // The names are built by string concatenation, not addition: i = 0 gives
                // "GradientStop01" and "GradientStop12", and i = 1 gives "GradientStop11" and
                // "GradientStop22". RegisterName throws on a duplicate name, so the names must
                // stay unique across all i.
                string stopname1 = "GradientStop" + i + 1, stopname2 = "GradientStop" + (i + 1) + 2;
                RegisterName(stopname1, stop1);
                RegisterName(stopname2, stop2);

                gradientBrush.GradientStops.Add(stop1);
                gradientBrush.GradientStops.Add(stop2);

                // One animation per color: step j starts at j * 0.25 s, lasts 0.25 s and moves
                // stop 1 from color j + i to j + i + 1. After Count steps every stop is back at
                // its starting color, so the Forever repeat loops without a jump. Stop 2 stays one
                // color ahead of stop 1.
                for (int j = 0; j < GlobalVariable.RainbowColorsList.Count; ++j)
                {
                    ColorAnimation colorAnimation1 = new ColorAnimation
                    {
                        From = GlobalVariable.RainbowColorsList[(j + i) % GlobalVariable.RainbowColorsList.Count],
                        To = GlobalVariable.RainbowColorsList[(j + i + 1) % GlobalVariable.RainbowColorsList.Count],
                        BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                        Duration = TimeSpan.FromSeconds(colorChangeSeconds)
                    };

                    ColorAnimation colorAnimation2 = new ColorAnimation
                    {
                        From = GlobalVariable.RainbowColorsList[(j + i + 1) % GlobalVariable.RainbowColorsList.Count],
                        To = GlobalVariable.RainbowColorsList[(j + i + 2) % GlobalVariable.RainbowColorsList.Count],
                        BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                        Duration = TimeSpan.FromSeconds(colorChangeSeconds)
                    };

                    Storyboard.SetTargetName(colorAnimation1, stopname1);
                    Storyboard.SetTargetProperty(colorAnimation1, new PropertyPath(GradientStop.ColorProperty));
                    AnimationStoryBoard.Children.Add(colorAnimation1);

                    Storyboard.SetTargetName(colorAnimation2, stopname2);
                    Storyboard.SetTargetProperty(colorAnimation2, new PropertyPath(GradientStop.ColorProperty));
                    AnimationStoryBoard.Children.Add(colorAnimation2);
                }
            }
            // Caps the storyboard at 16 frames per second.
            Timeline.SetDesiredFrameRate(AnimationStoryBoard, 16);
            AnimationStoryBoard.RepeatBehavior = RepeatBehavior.Forever;

            // Controllable begin with this window as containing object; Stop and Play depend on
            // it.
            AnimationStoryBoard.Begin(this, true);
        }

        /// <summary>
        /// Same stop naming and color stepping as TypicalRainbow, but on a radial brush with a
        /// radius of 1.2 of the bounding box, so the colors move in rings.
        /// </summary>
        private void RadialRainbow()
        {
            System.Windows.NameScope.SetNameScope(this, new NameScope());

            RadialGradientBrush gradientBrush = new RadialGradientBrush();
            sub[0][0].Fill = gradientBrush;
            gradientBrush.RadiusX = 1.2;
            gradientBrush.RadiusY = 1.2;

            double colorChangeSeconds = 0.25;
            for (int i = 0; i < Config.SubImageInfo.Count; ++i)
            {
                // Offsets start at 1 for area 0 and step inward by 0.1 per area, so i = 3 spans
                // 0.7 to 0.6; the offset reaches 0 at i = 10.
                GradientStop stop1 = new GradientStop(GlobalVariable.RainbowColorsList[i % GlobalVariable.RainbowColorsList.Count], 1 - 0.1 * i);
                GradientStop stop2 = new GradientStop(GlobalVariable.RainbowColorsList[(i + 1) % GlobalVariable.RainbowColorsList.Count], 1 - 0.1 * (i + 1));

                string stopname1 = "GradientStop" + i + 1, stopname2 = "GradientStop" + (i + 1) + 2;
                RegisterName(stopname1, stop1);
                RegisterName(stopname2, stop2);

                gradientBrush.GradientStops.Add(stop1);
                gradientBrush.GradientStops.Add(stop2);

                for (int j = 0; j < GlobalVariable.RainbowColorsList.Count; ++j)
                {
                    ColorAnimation colorAnimation1 = new ColorAnimation
                    {
                        From = GlobalVariable.RainbowColorsList[(j + i) % GlobalVariable.RainbowColorsList.Count],
                        To = GlobalVariable.RainbowColorsList[(j + i + 1) % GlobalVariable.RainbowColorsList.Count],
                        BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                        Duration = TimeSpan.FromSeconds(colorChangeSeconds)
                    };

                    ColorAnimation colorAnimation2 = new ColorAnimation
                    {
                        From = GlobalVariable.RainbowColorsList[(j + i + 1) % GlobalVariable.RainbowColorsList.Count],
                        To = GlobalVariable.RainbowColorsList[(j + i + 2) % GlobalVariable.RainbowColorsList.Count],
                        BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                        Duration = TimeSpan.FromSeconds(colorChangeSeconds)
                    };

                    Storyboard.SetTargetName(colorAnimation1, stopname1);
                    Storyboard.SetTargetProperty(colorAnimation1, new PropertyPath(GradientStop.ColorProperty));
                    AnimationStoryBoard.Children.Add(colorAnimation1);

                    Storyboard.SetTargetName(colorAnimation2, stopname2);
                    Storyboard.SetTargetProperty(colorAnimation2, new PropertyPath(GradientStop.ColorProperty));
                    AnimationStoryBoard.Children.Add(colorAnimation2);
                }
            }
            Timeline.SetDesiredFrameRate(AnimationStoryBoard, 16);
            AnimationStoryBoard.RepeatBehavior = RepeatBehavior.Forever;

            AnimationStoryBoard.Begin(this, true);
        }


        /// <summary>
        /// One linear brush per group member, with every member of area i sharing the same colors.
        /// An area therefore changes uniformly even when its members point their gradients in
        /// different directions.
        /// </summary>
        private void MultiGradientRainbow()
        {
            System.Windows.NameScope.SetNameScope(this, new NameScope());

            double colorChangeSeconds = 0.25;
            for (int i = 0; i < Config.SubImageInfo.Count; ++i)
            {
                for (int j = 0; j < Config.SubImageInfo[i].Group.Count; ++j)
                {
                    LinearGradientBrush gradientBrush = new LinearGradientBrush();
                    sub[i][j].Fill = gradientBrush;
                    // Absolute mapping puts StartPoint and EndPoint in the rectangle's own pixels,
                    // hence the subtraction of the member's canvas position below. For example, a
                    // configured start X of 500 with SubPixel_X 400 becomes 100.
                    gradientBrush.MappingMode = BrushMappingMode.Absolute;

                    var gInfo = Config.SubImageInfo[i].Group[j];
                    double startX = gInfo.gradientStartPoint_X - gInfo.SubPixel_X;
                    double startY = gInfo.gradientStartPoint_Y - gInfo.SubPixel_Y;
                    double endX = gInfo.gradientEndPoint_X - gInfo.SubPixel_X;
                    double endY = gInfo.gradientEndPoint_Y - gInfo.SubPixel_Y;
                    gradientBrush.StartPoint = new Point(startX, startY);
                    gradientBrush.EndPoint = new Point(endX, endY);

                    // Offset 1 takes color i and offset 0 takes the previous color. Adding Count
                    // before the modulo keeps i - 1 from going negative, so area 0 uses the last
                    // color at offset 0.
                    GradientStop stop1 = new GradientStop(GlobalVariable.RainbowColorsList[((i) + GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count], 1), stop2 = new GradientStop(GlobalVariable.RainbowColorsList[((i - 1) + GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count], 0);
                    // The names include both i and j so that each stop in each group gets a name,
                    // for example i = 1, j = 0 gives "GradientStop1_01" and "GradientStop1_12".
                    string stopname1 = "GradientStop" + i + "_" + j + 1, stopname2 = "GradientStop" + i + "_" + (j + 1) + 2;
                    RegisterName(stopname1, stop1);
                    RegisterName(stopname2, stop2);

                    gradientBrush.GradientStops.Add(stop1);
                    gradientBrush.GradientStops.Add(stop2);

                    // Colors step backwards through the list, opposite to TypicalRainbow: step k
                    // moves stop 1 from color i - k to i - k - 1. Adding 2 * Count keeps every
                    // index non-negative, since i - (k + 2) is never below -(Count + 1).
                    for (int k = 0; k < GlobalVariable.RainbowColorsList.Count; ++k)
                    {

                        ColorAnimation colorAnimation1 = new ColorAnimation
                        {
                            From = GlobalVariable.RainbowColorsList[(i - k + 2 * GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count],
                            To = GlobalVariable.RainbowColorsList[(i - (k + 1) + 2 * GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count],
                            BeginTime = TimeSpan.FromSeconds(k * colorChangeSeconds),
                            Duration = TimeSpan.FromSeconds(colorChangeSeconds)
                        };

                        ColorAnimation colorAnimation2 = new ColorAnimation
                        {
                            From = GlobalVariable.RainbowColorsList[(i - (k + 1) + 2 * GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count],
                            To = GlobalVariable.RainbowColorsList[(i - (k + 2) + 2 * GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count],
                            BeginTime = TimeSpan.FromSeconds(k * colorChangeSeconds),
                            Duration = TimeSpan.FromSeconds(colorChangeSeconds)
                        };

                        Storyboard.SetTargetName(colorAnimation1, stopname1);
                        Storyboard.SetTargetProperty(colorAnimation1, new PropertyPath(GradientStop.ColorProperty));
                        AnimationStoryBoard.Children.Add(colorAnimation1);

                        Storyboard.SetTargetName(colorAnimation2, stopname2);
                        Storyboard.SetTargetProperty(colorAnimation2, new PropertyPath(GradientStop.ColorProperty));
                        AnimationStoryBoard.Children.Add(colorAnimation2);
                    }
                }
            }
            Timeline.SetDesiredFrameRate(AnimationStoryBoard, 16);
            AnimationStoryBoard.RepeatBehavior = RepeatBehavior.Forever;

            AnimationStoryBoard.Begin(this, true);
        }


        /// <summary>
        /// Default layout: each area gets a gradient along the line from its own centre toward the
        /// next area's centre, with the last area wrapping to the first.
        /// </summary>
        private void RainbowNew()
        {
            System.Windows.NameScope.SetNameScope(this, new NameScope());

            double colorChangeSeconds = 0.25;
            int colorCount = GlobalVariable.RainbowColorsList.Count;
            for (int i = 0; i < Config.SubImageInfo.Count; ++i)
            {
                // Rows left null by a failed sub-image load are skipped.
                if (sub[i] == null) continue;
                SubImageInfoModel SII1 = Config.SubImageInfo[i];
                SubImageInfoModel SII2 = Config.SubImageInfo[(i + 1) % Config.SubImageInfo.Count];

                LinearGradientBrush gradientBrush = new LinearGradientBrush();
                gradientBrush.MappingMode = BrushMappingMode.Absolute;
                sub[i][0].Fill = gradientBrush;
                // Centres of this area and the next, in canvas pixels.
                double x1 = SII1.SubPixel_X + 0.5 * SII1.SubPixel_width, y1 = SII1.SubPixel_Y + 0.5 * SII1.SubPixel_height;
                Point P1 = new Point(x1, y1);
                double x2 = SII2.SubPixel_X + 0.5 * SII2.SubPixel_width, y2 = SII2.SubPixel_Y + 0.5 * SII2.SubPixel_height;

                // Equal x values would divide by zero in the slope, so vertical directions take
                // the else branch.
                if (x2 != x1)
                {
                    double k = (y2 - y1) / (x2 - x1);

                    Point P3 = new Point(), P4 = new Point();
                    Point P5 = new Point(SII1.SubPixel_X, SII1.SubPixel_Y);
                    Point P6 = new Point(SII1.SubPixel_X + SII1.SubPixel_width, SII1.SubPixel_Y);
                    // Whether the next area lies to the right or left decides which of the
                    // top-left and top-right corners feeds the start point. The results come back
                    // through the ref arguments.
                    if (x2 > x1)
                    {
                        GlobalFunction.GetProjectivePoint(P1, k, P5, ref P4);
                        GlobalFunction.GetProjectivePoint(P1, k, P6, ref P3);
                    }
                    else
                    {
                        GlobalFunction.GetProjectivePoint(P1, k, P5, ref P3);
                        GlobalFunction.GetProjectivePoint(P1, k, P6, ref P4);
                    }
                    // With absolute mapping, the canvas coordinates are shifted into the
                    // rectangle's own space.
                    gradientBrush.StartPoint = new Point(P3.X - SII1.SubPixel_X, P3.Y - SII1.SubPixel_Y);
                    gradientBrush.EndPoint = new Point(P4.X - SII1.SubPixel_X, P4.Y - SII1.SubPixel_Y);
                }
                else
                {
                    // Vertical case: the gradient runs through the horizontal centre, top to
                    // bottom when the next area is lower and bottom to top otherwise. For an area
                    // 40 wide and 60 tall with the next area below, it runs from (20, 0) to (20,
                    // 60).
                    if (y2 > y1)
                    {
                        gradientBrush.StartPoint = new Point(P1.X - SII1.SubPixel_X, 0);
                        gradientBrush.EndPoint = new Point(P1.X - SII1.SubPixel_X, SII1.SubPixel_height);
                    }
                    else
                    {
                        gradientBrush.StartPoint = new Point(P1.X - SII1.SubPixel_X, SII1.SubPixel_height);
                        gradientBrush.EndPoint = new Point(P1.X - SII1.SubPixel_X, 0);
                    }
                }

                // Offset 0 carries color i and offset 1 carries color i - 1, wrapping so that area
                // 0 uses the last color.
                GradientStop stop1 = new GradientStop(GlobalVariable.RainbowColorsList[(i + colorCount) % colorCount], 0), stop2 = new GradientStop(GlobalVariable.RainbowColorsList[(i - 1 + colorCount) % colorCount], 1);
                string stopname1 = "GradientStop" + i + 1, stopname2 = "GradientStop" + (i + 1) + 2;
                RegisterName(stopname1, stop1);
                RegisterName(stopname2, stop2);

                gradientBrush.GradientStops.Add(stop1);
                gradientBrush.GradientStops.Add(stop2);

                // At step j, area i's first stop shows color i - j, and area i + 1 reaches that
                // same color one step later. Colors therefore travel forward one area every 0.25
                // s.
                for (int j = 0; j < colorCount; ++j)
                {
                    int k1 = (i - j + colorCount) % colorCount;
                    int k2 = (i - 1 - j + colorCount) % colorCount;
                    ColorAnimation colorAnimation1 = new ColorAnimation
                    {
                        From = GlobalVariable.RainbowColorsList[k1],
                        To = GlobalVariable.RainbowColorsList[k2],
                        BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                        Duration = TimeSpan.FromSeconds(colorChangeSeconds)
                    };

                    int k3 = (i - j - 1 + colorCount) % colorCount;
                    // k4 can still be negative. With colorCount 8, i = 0 and j = 7 it is (0 - 7 -
                    // 2 + 8) % 8 = -1, because C# % keeps the sign, so the ternary below wraps it
                    // to 7.
                    int k4 = (i - j - 2 + colorCount) % colorCount;
                    ColorAnimation colorAnimation2 = new ColorAnimation
                    {
                        From = GlobalVariable.RainbowColorsList[k3],
                        To = GlobalVariable.RainbowColorsList[k4 < 0 ? k4 + colorCount : k4],
                        BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                        Duration = TimeSpan.FromSeconds(colorChangeSeconds)
                    };

                    Storyboard.SetTargetName(colorAnimation1, stopname1);
                    Storyboard.SetTargetProperty(colorAnimation1, new PropertyPath(GradientStop.ColorProperty));
                    AnimationStoryBoard.Children.Add(colorAnimation1);

                    Storyboard.SetTargetName(colorAnimation2, stopname2);
                    Storyboard.SetTargetProperty(colorAnimation2, new PropertyPath(GradientStop.ColorProperty));
                    AnimationStoryBoard.Children.Add(colorAnimation2);
                }
            }
            Timeline.SetDesiredFrameRate(AnimationStoryBoard, 16);
            AnimationStoryBoard.RepeatBehavior = RepeatBehavior.Forever;

            AnimationStoryBoard.Begin(this, true);
        }


        #region Desktop Files Run as Overlay
        /// <summary>
        /// Setting IsEnabled = true starts the one-second poll at once. DispatcherTimer ticks on
        /// the UI thread, so the handler may touch the storyboard directly.
        /// </summary>
        private void MonitorWatchTimer()
        {
            OverlayWatchTimer = new DispatcherTimer(DispatcherPriority.Send)
            {
                Interval = TimeSpan.FromMilliseconds(1000),
                IsEnabled = true,
            };
            OverlayWatchTimer.Tick += OverlayWatchTimer_Tick;
        }

        /// <summary>
        /// Acts only when the overlay state changes. The check's second value is compared to 1 for
        /// overlaid; any other value resumes.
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
                    this.Stop();
                }
                else
                {
                    GlobalFunction.Logger.Info(DeviceName + " Resume");
                    // Play restarts the storyboard from the beginning rather than continuing.
                    // Because IsOverLay starts at -1, the first tick without an overlay also
                    // restarts it once.
                    this.Play();
                }
            }
            IsOverLay = isOverlaid;
        }
        #endregion


        /// <summary>
        /// Needs the earlier controllable Begin(this, true) with the same containing object. After
        /// ECRainbowMode_Closed has set AnimationStoryBoard to null, Stop and Play must not be
        /// called.
        /// </summary>
        public void Stop()
        {
            AnimationStoryBoard.Stop(this);
        }
        public void Play()
        {
            AnimationStoryBoard.Begin(this,true);
        }
        /// <summary>
        /// Halts the storyboard the same way as Stop, so a later Play starts from the beginning.
        /// </summary>
        public void Pause()
        {
            Stop();
        }


        /// <summary>
        /// In carousel mode the first close is cancelled and the fade-out starts instead. Each
        /// further close before the fade completes begins it again and is cancelled again.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (GlobalVariable.CurrentDisplayMode == DisplayMode.Carousel && !closeStoryBoardCompleted)
            {
                GlobalFunction.Logger.Info("[ECRainbowMode][Closing] closeStoryBoard not Completed");
                TransitionStoryBoard.Begin();

                
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Setting the flag before calling Close lets Window_Closing pass this second close.
        /// </summary>
        private void closeStoryBoard_Completed(object sender, EventArgs e)
        {
            closeStoryBoardCompleted = true;
            Close();
        }


        /// <summary>
        /// Teardown after close: stops the timer, drops visual and animation references, trims
        /// memory and refreshes the desktop.
        /// </summary>
        private void ECRainbowMode_Closed(object sender, EventArgs e)
        {
            GlobalFunction.Logger.Info("[ECRainbowMode][Closed] Closed");

            sub = null;
            // The timer is stopped and set to null only when it is still enabled.
            if (OverlayWatchTimer != null)
            {
                if (OverlayWatchTimer.IsEnabled)
                {
                    OverlayWatchTimer.IsEnabled = false;
                    OverlayWatchTimer = null;

                    GlobalFunction.Logger.Info("[ECmode][Closed] MonitorWatchTimer false.");
                }
            }

            // Passing -1 for both sizes to the Win32 call of this name asks the system to trim the
            // process working set.
            WinAPI.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            canvas1.Children.Clear();
            AnimationStoryBoard.Children.Clear();
            AnimationStoryBoard = null;
            canvas1 = null;


            // CompactOnce applies to the next blocking full collection, so the Collect that
            // follows compacts the large object heap. The second Collect reclaims objects whose
            // finalizers ran during WaitForPendingFinalizers.
            System.Runtime.GCSettings.LargeObjectHeapCompactionMode = System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();

            SetupWallpaper.RefreshDesktop();

            GlobalFunction.Logger.Info("[ECmode][Closed] ECmode window closed.");
        }
    }
}
