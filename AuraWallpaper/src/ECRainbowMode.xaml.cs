/*
 * Shows a wallpaper window that draws a background image and lays masked rectangles over it, whose
 * gradient fills cycle through a shared rainbow color list. The constructor loads the config and
 * image, then picks one build-and-animate pair: a single composite mask with a linear or radial
 * gradient, per-group gradients between configured points, or per-region gradients aimed at the
 * next region. All color animations go into one storyboard that repeats forever and is begun as
 * controllable, so a one-second overlay timer can stop and restart it. In carousel mode the window
 * fades in and holds back closing for a fade, and on close it tears down its visuals and forces
 * garbage collection.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Diagnostics;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Markup;
using System.Windows.Interop;
// Resolve type conflicts by specifying explicit namespaces
using WpfApplication = System.Windows.Application;
using WpfColor = System.Windows.Media.Color;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace AuraWallpaper
{
    public partial class ECRainbowMode : Window, IComponentConnector
    {
        /// <summary>
        /// MonitorWatchTimer creates this at the end of the constructor, and ECRainbowMode_Closed
        /// disables it and sets it to null; it ticks once a second on the UI thread.
        /// </summary>
        public DispatcherTimer OverlayWatchTimer;

        /// <summary>
        /// Cast straight to Stretch in the constructor, so each WallpaperScaler value maps to the
        /// Stretch member with the same underlying number; None also turns on the scale transform
        /// in the Loaded handler.
        /// </summary>
        private WallpaperScaler Scaler;

        /// <summary>
        /// Masked rectangles by row and slot. Typical and Zephyrus layouts use one row with one
        /// rectangle, multi-gradient layouts one row per SubImageInfo entry with one slot per group
        /// member, and the new layout one single-slot row per sub-image; a missing sub-image leaves
        /// a null slot or row that the builders skip.
        /// </summary>
        private Rectangle[][] sub;

        /// <summary>
        /// Created in the constructor before the window is shown, so it is valid for log prefixes
        /// and for the overlay check from the first tick.
        /// </summary>
        private IntPtr WallpaperWindowHandle;

        private string DeviceName;

        private ConfigJsonModel Config;

        private string WallpaperPath;

        /// <summary>
        /// Shared by whichever rainbow builder the constructor picks; it collects every color
        /// animation, repeats forever, and is the storyboard that Stop and Play control.
        /// </summary>
        private Storyboard AnimationStoryBoard = new Storyboard();

        /// <summary>
        /// Carousel-only fade that plays while a close is held back; its Completed handler then
        /// closes the window for real.
        /// </summary>
        private Storyboard TransitionStoryBoard = new Storyboard();

        /// <summary>
        /// Set only by closeStoryBoard_Completed; while it is false, Window_Closing cancels a close
        /// in carousel mode and starts the fade instead.
        /// </summary>
        private bool closeStoryBoardCompleted = false;

        /// <summary>
        /// Last overlay state the timer saw; -1 makes the first tick act on whatever the overlay
        /// check reports, unless that result is also -1.
        /// </summary>
        private int IsOverLay = -1;

        /// <summary>
        /// Order matters: InitializeComponent must run first so that vb, bg and canvas1 exist, and
        /// the rainbow color list must be filled before any animation builder reads it.
        /// </summary>
        public ECRainbowMode(WallpaperScaler scaler, string DeviceName, WallpaperModel WallpaperItem)
        {
            //Initialize Window
            InitializeComponent();
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            DataContext = this;
            Title = "Aura Wallpaper Service";
            this.DeviceName = DeviceName;
            Scaler = scaler;

            //Event
            Loaded += ECRainbowMode_Loaded;
            Closed += ECRainbowMode_Closed;

            // EnsureHandle creates the native window now rather than on Show, so the handle is
            // already valid for the log lines below.
            WallpaperWindowHandle = new WindowInteropHelper(this).EnsureHandle();

            Config = WallpaperItem.ConfigJson;
            WallpaperPath = WallpaperItem.AWPInfoFolderPath;
            // Asks for 32 colors. Every builder indexes this global list modulo its count, so the
            // count sets both the number of steps in one color cycle and, at 0.25 s a step, the
            // cycle length: 32 colors take 8 seconds.
            GlobalVariable.RainbowColorsList = ColorUtils.RainbowColorsGenerator(32);
            // The enum cast goes by underlying value, not by name.
            vb.Stretch = (Stretch)scaler;
            var file = System.IO.Path.Combine(this.WallpaperPath, this.Config.FileName);
            var image = BitmapConversion.SetBitmapFromFile(file);
            this.bg.Source = image;

            


            // The checks run in this order, so a name recognised as a typical 16-area wallpaper
            // wins over the Zephyrus name and over HasMultiGradientDirection; any other layout
            // falls through to the per-region builder.
            if (GlobalFunction.IsTypical16AreasWallPaper(Config.Name))
            {
                initTypicalWp();
                TypicalRainbow();
                GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] Rainbow mode (Typical) on.");
            }
            else if (Config.Name == "Zephyrus G14")
            {
                initTypicalWp();
                RadialRainbow();
                GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] Rainbow mode (Special case) on.");
            }
            else if (Config.HasMultiGradientDirection)
            {
                initMultiGradientWp();
                MultiGradientRainbow();
                GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] Rainbow mode (MultiGradientDirection) on.");
            }
            else
            {
                initNewWp();
                RainbowNew();
                GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Animation] Rainbow mode (New) on.");
            }

            // Only carousel windows get the fade-in and the held-back close; in other modes the
            // window shows at full opacity and closes at once.
            if (GlobalVariable.CurrentDisplayMode == DisplayMode.Carousel)
            {
                Closing += Window_Closing;
                BeginFadeinAnimation();
                initFadeoutAnimation();
            }

            // Started last, so the first tick sees a storyboard that is already built and running.
            MonitorWatchTimer();
        }

        /// <summary>
        /// Animates Opacity directly rather than through a storyboard, taking the window from
        /// invisible to opaque over two seconds.
        /// </summary>
        private void BeginFadeinAnimation()
        {
            DoubleAnimation animation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                BeginTime = TimeSpan.FromSeconds(0.0),
                Duration = TimeSpan.FromSeconds(2.0)
            };
            BeginAnimation(OpacityProperty, animation);
        }

        /// <summary>
        /// Builds, but does not start, a one-second fade from full opacity down to 0.7;
        /// Window_Closing starts it. The target is set by object, not by name, so the name scopes
        /// the rainbow builders install do not affect it.
        /// </summary>
        private void initFadeoutAnimation()
        {
            DoubleAnimation doubleAnimation = new DoubleAnimation
            {
                From = 1.0,
                To = 0.7,
                BeginTime = TimeSpan.FromSeconds(0.0),
                Duration = TimeSpan.FromSeconds(1.0)
            };
            Storyboard.SetTarget(doubleAnimation, this);
            Storyboard.SetTargetProperty(doubleAnimation, new PropertyPath("Opacity"));
            TransitionStoryBoard.Children.Add(doubleAnimation);
            TransitionStoryBoard.Completed += closeStoryBoard_Completed;
        }

        
        /// <summary>
        /// Builds the single-rectangle layout: each sub-image is drawn at its configured position
        /// and size onto one bitmap the size of the wallpaper. That composite becomes the
        /// rectangle's opacity mask, so one gradient fill shows only through the combined regions.
        /// </summary>
        private void initTypicalWp()
        {
            var width = Config.Pixel_width;
            var height = Config.Pixel_height;
            // A new bitmap starts fully transparent, so any area no sub-image covers stays hidden
            // by the mask.
            Bitmap maskBitmap = new Bitmap(width, height);
            sub = new Rectangle[1][];

            var subImages = GlobalFunction.ConfigSubImages(WallpaperPath, Config);
            for (int i = 0; i < subImages.Length; i++)
            {
                if (subImages[i] != null)
                {
                    using (Graphics graphics = Graphics.FromImage(maskBitmap))
                    {
                        // One Graphics object is opened and disposed per sub-image; DrawImage
                        // scales each one to SubPixel_width by SubPixel_height at SubPixel_X,
                        // SubPixel_Y.
                        graphics.DrawImage(subImages[i], Config.SubImageInfo[i].SubPixel_X, Config.SubImageInfo[i].SubPixel_Y, Config.SubImageInfo[i].SubPixel_width, Config.SubImageInfo[i].SubPixel_height);
                    }
                    // Each sub-image is disposed as soon as it has been drawn into the mask.
                    subImages[i].Dispose();
                }
                
            }

            // The transparent fill lasts until TypicalRainbow or RadialRainbow sets the animated brush.
            sub[0] = new Rectangle[1] { new Rectangle { OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(maskBitmap)), Fill = new SolidColorBrush(Colors.Transparent), Width = Config.Pixel_width, Height = Config.Pixel_height } };

            sub[0][0].SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
            // Canvas and background image both take the config's pixel size, so mask coordinates
            // line up with the image.
            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;
            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;
            canvas1.Children.Add(sub[0][0]);
            maskBitmap.Dispose();
        }

        /// <summary>
        /// Builds one masked rectangle per member of each SubImageInfo group, placed on the canvas
        /// at the member's SubPixel_X and SubPixel_Y and sized to its sub-image bitmap. The solid
        /// fill set here is replaced by MultiGradientRainbow.
        /// </summary>
        private void initMultiGradientWp()
        {
            sub = new Rectangle[Config.SubImageInfo.Count][];
            for (var i = 0; i < Config.SubImageInfo.Count; i++)
            {
                sub[i] = new Rectangle[Config.SubImageInfo[i].Group.Count];
                var subImages = GlobalFunction.ConfigSubGroupImages(WallpaperPath, Config.SubImageInfo[i]);
                for (var j = 0; j < Config.SubImageInfo[i].Group.Count; j++)
                {
                    if (subImages[j] != null)
                    {
                        // Rectangles whose sub-image is null stay null in sub, and
                        // MultiGradientRainbow skips them.
                        sub[i][j] = new Rectangle()
                        {
                            OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(subImages[j])),
                            Fill = new SolidColorBrush(ColorUtils.HexToColor($"#C0ff0050")),
                            Width = subImages[j].Width,
                            Height = subImages[j].Height,
                        };
                        sub[i][j].SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
                        Canvas.SetLeft(sub[i][j], Config.SubImageInfo[i].Group[j].SubPixel_X);
                        Canvas.SetTop(sub[i][j], Config.SubImageInfo[i].Group[j].SubPixel_Y);

                        canvas1.Children.Add(sub[i][j]);
                        // The bitmap is disposed only after it has been turned into the mask's
                        // image source.
                        subImages[j].Dispose();
                    }

                }
            }
            

            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;
            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;
        }

        /// <summary>
        /// Builds one masked rectangle per sub-image, placed by the SubImageInfo entry with the
        /// same index. A null sub-image leaves its whole row of sub null, which RainbowNew checks
        /// with a null-conditional access.
        /// </summary>
        private void initNewWp()
        {

            
            var subImages = GlobalFunction.ConfigSubImages(WallpaperPath, Config);
            sub = new Rectangle[subImages.Length][];
            for (var i = 0; i < subImages.Length; i++)
            {
                if (subImages[i] != null)
                {
                    sub[i] = new Rectangle[1];
                    // Fill stays null, so the region draws nothing until RainbowNew assigns its
                    // gradient; device-pixel snapping and layout rounding keep the mask edges on
                    // whole pixels.
                    sub[i][0] = new Rectangle()
                    {
                        OpacityMask = new ImageBrush(BitmapConversion.BitmapToImageSource(subImages[i])),
                        Fill = null,
                        Width = subImages[i].Width,
                        Height = subImages[i].Height,
                        SnapsToDevicePixels = true,
                        UseLayoutRounding = true,
                    };
                    sub[i][0].SetValue(RenderOptions.EdgeModeProperty, EdgeMode.Aliased);
                    Canvas.SetLeft(sub[i][0], Config.SubImageInfo[i].SubPixel_X);
                    Canvas.SetTop(sub[i][0], Config.SubImageInfo[i].SubPixel_Y);
                    canvas1.Children.Add(sub[i][0]);
                    subImages[i].Dispose();
                }
            }
            //Set Canvas Height and Width
            canvas1.Width = Config.Pixel_width;
            canvas1.Height = Config.Pixel_height;
            bg.Width = Config.Pixel_width;
            bg.Height = Config.Pixel_height;
        }

        /// <summary>
        /// Runs once the window is laid out: hides it from the taskbar and, for the None scaler
        /// only, applies the scale factor worked out below.
        /// </summary>
        private void ECRainbowMode_Loaded(object sender, RoutedEventArgs e)
        {
            GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Loaded] ECmode window Loaded.");
            WindowOperations.RemoveWindowFromTaskbar(new WindowInteropHelper(this).Handle);

            // Stays 1, which leaves the content unscaled, unless the width test below matches.
            double scaleFactor = 1;
            // The width comes from the primary screen, whichever monitor this window covers, and
            // the test below needs ActualWidth to match it exactly.
            int ScreenWidth = Screen.PrimaryScreen.Bounds.Width;
            double dpiScale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            // Worked example: DpiScaleX 1.25 and a primary width of 1920 give 3 / 5 × 1920 = 1152.
            // At that width scaleFactor = 4 / 5 = 0.8.
            if (this.ActualWidth == (3 / (dpiScale / 0.25) * ScreenWidth))
            {
                scaleFactor = 4 / (dpiScale / 0.25);
            }
            if (Scaler == WallpaperScaler.None)
            {
                // With origin (0.5, 0.5) the scale shrinks g1 toward its middle instead of its
                // top-left corner.
                var scale = new ScaleTransform(scaleFactor, scaleFactor);
                g1.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
                g1.RenderTransform = scale;
            }
        }

        /// <summary>
        /// Fills the single composite rectangle with a gradient that runs right to left, gives each
        /// SubImageInfo entry a pair of stops 1/16 apart, and animates every stop through the color
        /// list so the colors appear to flow across the regions.
        /// </summary>
        private void TypicalRainbow()
        {
            // A fresh name scope on the window lets RegisterName store the gradient stops and lets
            // the storyboard, begun with this window as its containing object, find them by name.
            NameScope.SetNameScope(this, new NameScope());
            var colorTransGradientBrush = new LinearGradientBrush();
            sub[0][0].Fill = colorTransGradientBrush;
            // Start at the right edge and end at the left, so offset 0 is on the right.
            colorTransGradientBrush.StartPoint = new System.Windows.Point(1, 0.5);
            colorTransGradientBrush.EndPoint = new System.Windows.Point(0, 0.5);

            double colorChangeSeconds = 0.25;

            for (var i = 0; i < Config.SubImageInfo.Count; i++)
            {
                // Offsets step by 0.0625, so entry i covers 0.0625·i to 0.0625·(i+1), and 16
                // entries span 0 to 1; for i = 3 the pair sits at 0.1875 and 0.25. Entry i+1's
                // first stop shares that upper offset and, at every animation step, the color of
                // entry i's second stop, so adjacent bands join without a seam.
                var gs_Loop = new GradientStop(GlobalVariable.RainbowColorsList[i % GlobalVariable.RainbowColorsList.Count], (0.0625 * i));
                var gs_NextLoop = new GradientStop(GlobalVariable.RainbowColorsList[(i + 1) % GlobalVariable.RainbowColorsList.Count], (0.0625 * (i + 1)));

                // Each name is the index plus a suffix: i = 3 gives "GradientStop31" and
                // "GradientStop42". The trailing 1 or 2 keeps first and second stops apart when
                // their indices line up.
                string gs_L_Name = "GradientStop" + i.ToString() + "1";
                string gs_N_Name = "GradientStop" + (i + 1).ToString() + "2";

                this.RegisterName(gs_L_Name, gs_Loop);
                this.RegisterName(gs_N_Name, gs_NextLoop);
                colorTransGradientBrush.GradientStops.Add(gs_Loop);
                colorTransGradientBrush.GradientStops.Add(gs_NextLoop);
                // One step per color: step j starts at j × 0.25 s and lasts 0.25 s, so each stop
                // walks once around the whole list per storyboard cycle before it repeats.
                for (var j = 0; j < GlobalVariable.RainbowColorsList.Count; j++)
                {

                    ColorAnimation shead = new ColorAnimation()
                    {
                        From = GlobalVariable.RainbowColorsList[(j + i) % GlobalVariable.RainbowColorsList.Count],
                        To = GlobalVariable.RainbowColorsList[(j + i + 1) % GlobalVariable.RainbowColorsList.Count],
                        BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                        Duration = TimeSpan.FromSeconds(colorChangeSeconds),
                    };
                    // The second stop stays one color ahead of the first, so each band keeps the
                    // one-step color difference it was given.
                    ColorAnimation ftail = new ColorAnimation()
                    {
                        From = GlobalVariable.RainbowColorsList[(j + i + 1) % GlobalVariable.RainbowColorsList.Count],
                        To = GlobalVariable.RainbowColorsList[(j + i + 2) % GlobalVariable.RainbowColorsList.Count],
                        BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                        Duration = TimeSpan.FromSeconds(colorChangeSeconds),
                    };
                    Storyboard.SetTargetName(shead, gs_L_Name);
                    Storyboard.SetTargetProperty(shead, new PropertyPath(GradientStop.ColorProperty));
                    AnimationStoryBoard.Children.Add(shead);

                    Storyboard.SetTargetName(ftail, gs_N_Name);
                    Storyboard.SetTargetProperty(ftail, new PropertyPath(GradientStop.ColorProperty));
                    AnimationStoryBoard.Children.Add(ftail);

                }
            }

            // Caps the animation at 16 frames a second. Begin with true makes it controllable, so
            // Stop(this) can end it later.
            Timeline.SetDesiredFrameRate(this.AnimationStoryBoard, 16);
            this.AnimationStoryBoard.RepeatBehavior = RepeatBehavior.Forever;
            this.AnimationStoryBoard.Begin(this, true);
        }

        /// <summary>
        /// Uses the same stop pairs, names and 0.25-second steps as TypicalRainbow, but on a radial
        /// gradient centered in the composite rectangle, so the colors travel as rings.
        /// </summary>
        private void RadialRainbow()
        {
            NameScope.SetNameScope(this, new NameScope());
            var colorTransRadialGradientBrush = new RadialGradientBrush();
            sub[0][0].Fill = colorTransRadialGradientBrush;
            // Radii of 1.2, relative to the rectangle's box, reach past its corners, which lie
            // about 0.71 from the center in those units.
            colorTransRadialGradientBrush.RadiusX = 1.2;
            colorTransRadialGradientBrush.RadiusY = 1.2;

            double colorChangeSeconds = 0.25;

            for (var i = 0; i < Config.SubImageInfo.Count; i++)
            {

                // Offsets count down from 1 in steps of 0.1: entry 0 spans 1.0 to 0.9 and entry 3
                // spans 0.7 to 0.6, so entry 0 is the outermost ring.
                var gs_Loop = new GradientStop(GlobalVariable.RainbowColorsList[i % GlobalVariable.RainbowColorsList.Count], 1 - 0.1 * i);
                var gs_NextLoop = new GradientStop(GlobalVariable.RainbowColorsList[(i + 1) % GlobalVariable.RainbowColorsList.Count], 1 - 0.1 * (i + 1));

                string gs_L_Name = "GradientStop" + i.ToString() + "1";
                string gs_N_Name = "GradientStop" + (i + 1).ToString() + "2";

                this.RegisterName(gs_L_Name, gs_Loop);
                this.RegisterName(gs_N_Name, gs_NextLoop);
                colorTransRadialGradientBrush.GradientStops.Add(gs_Loop);
                colorTransRadialGradientBrush.GradientStops.Add(gs_NextLoop);
                for (var j = 0; j < GlobalVariable.RainbowColorsList.Count; j++)
                {

                    ColorAnimation shead = new ColorAnimation()
                    {
                        From = GlobalVariable.RainbowColorsList[(j + i) % GlobalVariable.RainbowColorsList.Count],
                        To = GlobalVariable.RainbowColorsList[(j + i + 1) % GlobalVariable.RainbowColorsList.Count],
                        BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                        Duration = TimeSpan.FromSeconds(colorChangeSeconds),
                    };

                    ColorAnimation ftail = new ColorAnimation()
                    {
                        From = GlobalVariable.RainbowColorsList[(j + i + 1) % GlobalVariable.RainbowColorsList.Count],
                        To = GlobalVariable.RainbowColorsList[(j + i + 2) % GlobalVariable.RainbowColorsList.Count],
                        BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                        Duration = TimeSpan.FromSeconds(colorChangeSeconds),
                    };
                    Storyboard.SetTargetName(shead, gs_L_Name);
                    Storyboard.SetTargetProperty(shead, new PropertyPath(GradientStop.ColorProperty));
                    AnimationStoryBoard.Children.Add(shead);

                    Storyboard.SetTargetName(ftail, gs_N_Name);
                    Storyboard.SetTargetProperty(ftail, new PropertyPath(GradientStop.ColorProperty));
                    AnimationStoryBoard.Children.Add(ftail);

                }
            }

            Timeline.SetDesiredFrameRate(this.AnimationStoryBoard, 16);
            this.AnimationStoryBoard.RepeatBehavior = RepeatBehavior.Forever;
            this.AnimationStoryBoard.Begin(this, true);
        }

        /// <summary>
        /// Gives each group member its own linear gradient between configured start and end points,
        /// with all members of group i sharing the same colors. Colors move down the list over
        /// time, so each group shows, one 0.25-second step later, the colors the group before it
        /// showed.
        /// </summary>
        private void MultiGradientRainbow()
        {
            NameScope.SetNameScope(this, new NameScope());
            double colorChangeSeconds = 0.25;
            for (var i = 0; i < Config.SubImageInfo.Count; i++)
            {
                for (var j = 0; j < Config.SubImageInfo[i].Group.Count; j++)
                {
                    var lgb = new LinearGradientBrush();
                    // Slots left null by initMultiGradientWp are skipped.
                    if (sub[i][j] != null)
                    {
                        sub[i][j].Fill = lgb;
                        // Absolute mapping puts StartPoint and EndPoint in the rectangle's own
                        // units instead of 0–1 fractions of its box.
                        lgb.MappingMode = BrushMappingMode.Absolute;
                        var icon_Config = Config.SubImageInfo[i].Group[j];
                        // Config gradient points are in wallpaper coordinates; subtracting the
                        // member's position makes them local to the rectangle, so a start X of 500
                        // on a rectangle at SubPixel_X 420 becomes 80.
                        var StartPoint_X = icon_Config.gradientStartPoint_X - icon_Config.SubPixel_X;
                        var StartPoint_Y = icon_Config.gradientStartPoint_Y - icon_Config.SubPixel_Y;
                        var EndPoint_X = icon_Config.gradientEndPoint_X - icon_Config.SubPixel_X;
                        var EndPoint_Y = icon_Config.gradientEndPoint_Y - icon_Config.SubPixel_Y;

                        lgb.StartPoint = new System.Windows.Point(StartPoint_X, StartPoint_Y);
                        lgb.EndPoint = new System.Windows.Point(EndPoint_X, EndPoint_Y);

                        // Offset 1, the end point, gets color i, and offset 0 gets the color
                        // before it, wrapping so that group 0 takes the last color. Adding Count
                        // keeps the index non-negative before the modulo, because C# % keeps a
                        // negative sign.
                        var gs_Loop = new GradientStop(GlobalVariable.RainbowColorsList[(i + GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count], 1);
                        var gs_NextLoop = new GradientStop(GlobalVariable.RainbowColorsList[(i - 1 + GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count], 0);

                        // The underscore separates group and member indices: group 2, member 0
                        // gives "GradientStop2_01" and "GradientStop2_12".
                        string gs_L_Name = "GradientStop" + i.ToString() + "_" + j.ToString() + "1";
                        string gs_N_Name = "GradientStop" + i.ToString() + "_" + (j + 1).ToString() + "2";

                        this.RegisterName(gs_L_Name, gs_Loop);
                        this.RegisterName(gs_N_Name, gs_NextLoop);
                        lgb.GradientStops.Add(gs_Loop);
                        lgb.GradientStops.Add(gs_NextLoop);

                        for (var k = 0; k < GlobalVariable.RainbowColorsList.Count; k++)
                        {

                            ColorAnimation shead = new ColorAnimation()
                            {
                                From = GlobalVariable.RainbowColorsList[(i - k + 2 * GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count],
                                To = GlobalVariable.RainbowColorsList[(i - (k + 1) + 2 * GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count],
                                BeginTime = TimeSpan.FromSeconds(k * colorChangeSeconds),
                                Duration = TimeSpan.FromSeconds(colorChangeSeconds),
                            };

                            ColorAnimation ftail = new ColorAnimation()
                            {
                                From = GlobalVariable.RainbowColorsList[(i - (k + 1) + 2 * GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count],
                                To = GlobalVariable.RainbowColorsList[(i - (k + 2) + 2 * GlobalVariable.RainbowColorsList.Count) % GlobalVariable.RainbowColorsList.Count],
                                BeginTime = TimeSpan.FromSeconds(k * colorChangeSeconds),
                                Duration = TimeSpan.FromSeconds(colorChangeSeconds),
                            };
                            Storyboard.SetTargetName(shead, gs_L_Name);
                            Storyboard.SetTargetProperty(shead, new PropertyPath(GradientStop.ColorProperty));
                            AnimationStoryBoard.Children.Add(shead);

                            Storyboard.SetTargetName(ftail, gs_N_Name);
                            Storyboard.SetTargetProperty(ftail, new PropertyPath(GradientStop.ColorProperty));
                            AnimationStoryBoard.Children.Add(ftail);

                        }
                    }
                }
            }
            // Same frame cap and controllable start as the other builders.
            Timeline.SetDesiredFrameRate(this.AnimationStoryBoard, 16);
            this.AnimationStoryBoard.RepeatBehavior = RepeatBehavior.Forever;
            this.AnimationStoryBoard.Begin(this, true);
        }

        /// <summary>
        /// Gives each region a linear gradient aimed from its own center toward the next region's
        /// center, wrapping from the last region to the first. It then animates both end colors
        /// down the list, so color appears to pass from region to region.
        /// </summary>
        private void RainbowNew()
        {
            NameScope.SetNameScope(this, new NameScope());
            double colorChangeSeconds = 0.25;
            var colorsCount = GlobalVariable.RainbowColorsList.Count;
            for (var l = 0; l < Config.SubImageInfo.Count; l++)
            {
                var icon_Config = Config.SubImageInfo[l];
                // The modulo wraps the last entry to the first, so the regions form a closed loop.
                var next_icon_Config = Config.SubImageInfo[(l + 1) % Config.SubImageInfo.Count];
                var lgb = new LinearGradientBrush();
                lgb.MappingMode = BrushMappingMode.Absolute;
                // The ?. guards rows that initNewWp left null for missing sub-images.
                if (sub[l]?[0] != null)
                {
                    sub[l][0].Fill = lgb;

                    #region find gradient region
                    // A center is position plus half the size: SubPixel_X 100 and width 40 give a
                    // center X of 120.
                    var icon_center_X = icon_Config.SubPixel_X + 0.5 * icon_Config.SubPixel_width;
                    var icon_center_Y = icon_Config.SubPixel_Y + 0.5 * icon_Config.SubPixel_height;
                    var centerPoint = new System.Windows.Point(icon_center_X, icon_center_Y);
                    var next_icon_center_X = next_icon_Config.SubPixel_X + 0.5 * next_icon_Config.SubPixel_width;
                    var next_icon_center_Y = next_icon_Config.SubPixel_Y + 0.5 * next_icon_Config.SubPixel_height;

                    // Unequal X centers allow a slope. Equal ones would divide by zero, so that
                    // case takes the vertical branch below.
                    if (next_icon_center_X != icon_center_X)
                    {
                        // This is the slope of the line joining the two centers. It goes, with
                        // this region's center and its top-left or top-right corner, to
                        // GlobalFunction.GetProjectivePoint, which fills the point passed by ref.
                        var bisectorOrthogonalSlope = (next_icon_center_Y - icon_center_Y) / (next_icon_center_X - icon_center_X);
                        var startProjected = new System.Windows.Point();
                        var endProjected = new System.Windows.Point();
                        var targetPoint = new System.Windows.Point(icon_Config.SubPixel_X, icon_Config.SubPixel_Y);
                        var cornerPoint = new System.Windows.Point(icon_Config.SubPixel_X + icon_Config.SubPixel_width, icon_Config.SubPixel_Y);

                        // When the next region lies to the right, the top-right corner yields the
                        // start point and the top-left the end point; otherwise the roles swap, so
                        // the gradient's direction follows the direction to the next region.
                        if (next_icon_center_X > icon_center_X)
                        {
                            GlobalFunction.GetProjectivePoint(centerPoint, bisectorOrthogonalSlope, targetPoint, ref endProjected);
                            GlobalFunction.GetProjectivePoint(centerPoint, bisectorOrthogonalSlope, cornerPoint, ref startProjected);
                        }
                        else
                        {
                            GlobalFunction.GetProjectivePoint(centerPoint, bisectorOrthogonalSlope, targetPoint, ref startProjected);
                            GlobalFunction.GetProjectivePoint(centerPoint, bisectorOrthogonalSlope, cornerPoint, ref endProjected);
                        }

                        // The projected points are in wallpaper coordinates; subtracting the
                        // region's position makes them local, as Absolute mapping needs.
                        lgb.StartPoint = new System.Windows.Point(startProjected.X - icon_Config.SubPixel_X, startProjected.Y - icon_Config.SubPixel_Y);
                        lgb.EndPoint = new System.Windows.Point(endProjected.X - icon_Config.SubPixel_X, endProjected.Y - icon_Config.SubPixel_Y);
                    }
                    else
                    {
                        // Screen Y grows downward, so a next region below runs the gradient top to
                        // bottom at the center's local X, e.g. 120 − 100 = 20 from the example
                        // above; a region above runs it bottom to top.
                        if (next_icon_center_Y > icon_center_Y)
                        {
                            lgb.StartPoint = new System.Windows.Point(centerPoint.X - icon_Config.SubPixel_X, 0);
                            lgb.EndPoint = new System.Windows.Point(centerPoint.X - icon_Config.SubPixel_X, icon_Config.SubPixel_height);
                        }
                        else
                        {
                            lgb.StartPoint = new System.Windows.Point(centerPoint.X - icon_Config.SubPixel_X, icon_Config.SubPixel_height);
                            lgb.EndPoint = new System.Windows.Point(centerPoint.X - icon_Config.SubPixel_X, 0);
                        }
                    }
                    #endregion

                    // Offset 0, the start, takes this region's color and offset 1 the previous
                    // color; adding colorsCount keeps l − 1 non-negative when l is 0.
                    var gs_Loop = new GradientStop(GlobalVariable.RainbowColorsList[(l + colorsCount) % colorsCount], 0);
                    var gs_NextLoop = new GradientStop(GlobalVariable.RainbowColorsList[(l - 1 + colorsCount) % colorsCount], 1);
                    string gs_L_Name = "GradientStop" + l.ToString() + "1";
                    // Names follow the pattern in TypicalRainbow, so l = 0 gives "GradientStop01"
                    // and "GradientStop12".
                    string gs_N_Name = "GradientStop" + (l + 1).ToString() + "2";

                    this.RegisterName(gs_L_Name, gs_Loop);
                    this.RegisterName(gs_N_Name, gs_NextLoop);
                    lgb.GradientStops.Add(gs_Loop);
                    lgb.GradientStops.Add(gs_NextLoop);

                    for (var j = 0; j < colorsCount; j++)
                    {
                        // Each step moves both stops one color down the list. A single added
                        // colorsCount keeps every index here non-negative except ftail_to, which
                        // reaches l − 1 at the last step and so is negative when l is 0.
                        var shead_from = (l - j + colorsCount) % colorsCount;
                        var shead_to = (l - (j + 1) + colorsCount) % colorsCount;
                        var ftail_from = (l - (j + 1) + colorsCount) % colorsCount;
                        var ftail_to = (l - (j + 2) + colorsCount) % colorsCount;
                        ColorAnimation shead = new ColorAnimation()
                        {
                            From = GlobalVariable.RainbowColorsList[shead_from],
                            To = GlobalVariable.RainbowColorsList[shead_to],
                            BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                            Duration = TimeSpan.FromSeconds(colorChangeSeconds),
                        };
                        ColorAnimation ftail = new ColorAnimation()
                        {
                            From = GlobalVariable.RainbowColorsList[ftail_from],
                            To = GlobalVariable.RainbowColorsList[ftail_to < 0 ? ftail_to + colorsCount : ftail_to],
                            BeginTime = TimeSpan.FromSeconds(j * colorChangeSeconds),
                            Duration = TimeSpan.FromSeconds(colorChangeSeconds),
                        };
                        Storyboard.SetTargetName(shead, gs_L_Name);
                        Storyboard.SetTargetProperty(shead, new PropertyPath(GradientStop.ColorProperty));
                        AnimationStoryBoard.Children.Add(shead);

                        Storyboard.SetTargetName(ftail, gs_N_Name);
                        Storyboard.SetTargetProperty(ftail, new PropertyPath(GradientStop.ColorProperty));
                        AnimationStoryBoard.Children.Add(ftail);

                    }
                }
            }

            Timeline.SetDesiredFrameRate(this.AnimationStoryBoard, 16);
            this.AnimationStoryBoard.RepeatBehavior = RepeatBehavior.Forever;
            this.AnimationStoryBoard.Begin(this, true);
        }

        private void MonitorWatchTimer()
        {
            // Created in the constructor, so it runs on this window's dispatcher at Send priority,
            // and its tick can touch the storyboard directly.
            OverlayWatchTimer = new DispatcherTimer(DispatcherPriority.Send);
            OverlayWatchTimer.Tick += OverlayWatchTimer_Tick;
            OverlayWatchTimer.Interval = TimeSpan.FromMilliseconds(1000.0);
            OverlayWatchTimer.IsEnabled = true;
        }

        /// <summary>
        /// Acts only when the overlay result changes: 1 stops the animation and any other value
        /// restarts it. The result is stored on every tick, so the next tick compares against it.
        /// </summary>
        private void OverlayWatchTimer_Tick(object sender, EventArgs e)
        {
            var (windowName, isOverlaid) = WindowOperations.IsWallpaperOverLayed(WallpaperWindowHandle);
            if (IsOverLay != isOverlaid)
            {
                if (isOverlaid == 1)
                {
                    GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}] OverLay Window Name: " + windowName);
                    GlobalFunction.Logger.Info(DeviceName + " Pause");
                    Stop();
                }
                else
                {
                    GlobalFunction.Logger.Info(DeviceName + " Resume");
                    // Play begins the storyboard again, so the rainbow restarts from its first
                    // step rather than from where it stopped.
                    Play();
                }
            }
            IsOverLay = isOverlaid;
        }

        /// <summary>
        /// Stop needs the same containing object and the controllable flag that Begin used;
        /// stopping clears the animated values, so the stops fall back to their base colors.
        /// </summary>
        public void Stop() { AnimationStoryBoard.Stop(this); }
        public void Play() { AnimationStoryBoard.Begin(this, true); }
        /// <summary>
        /// Pause stops the animation rather than holding the current frame.
        /// </summary>
        public void Pause() { Stop(); }

        /// <summary>
        /// In carousel mode the first close request is cancelled and the 0.7 fade begins; the later
        /// close from closeStoryBoard_Completed goes through because the flag is then set.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (GlobalVariable.CurrentDisplayMode == DisplayMode.Carousel && !closeStoryBoardCompleted)
            {
                GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECRainbowMode][Closing] closeStoryBoard not Completed");
                // Begin needs no containing object here, because the fade's target was set by
                // object rather than by name.
                TransitionStoryBoard.Begin();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Setting the flag before Close is what lets Window_Closing allow this second close.
        /// </summary>
        private void closeStoryBoard_Completed(object sender, EventArgs e)
        {
            GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECRainbowMode][closeStoryBoard_Completed] closeStoryBoard_Completed.");
            closeStoryBoardCompleted = true;
            Close();
        }

        /// <summary>
        /// Releases what the window built (timer, canvas rectangles, storyboard and image
        /// references), then asks the runtime and the OS to give memory back, and refreshes the
        /// desktop.
        /// </summary>
        private void ECRainbowMode_Closed(object sender, EventArgs e)
        {
            GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECRainbowMode][Closed] Closed");
            sub = null;
            // The timer is set to null only if it is still enabled.
            if (OverlayWatchTimer != null && OverlayWatchTimer.IsEnabled)
            {
                OverlayWatchTimer.IsEnabled = false;
                OverlayWatchTimer = null;
                GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Closed] MonitorWatchTimer false.");
            }
            bg = null;
            // Passing −1 for both sizes asks Windows to trim the process working set.
            WinAPI.SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1);
            // Clear must run before canvas1 is set to null. Once AnimationStoryBoard is null,
            // Stop, Play and Pause throw if they are called on the closed window.
            canvas1.Children.Clear();
            AnimationStoryBoard.Children.Clear();
            AnimationStoryBoard = null;
            canvas1 = null;
            // LOH compaction applies to the next blocking collection only. The collect,
            // wait-for-finalizers, collect sequence reclaims objects that finalizers release in
            // the same pass.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            SetupWallpaper.RefreshDesktop();
            GlobalFunction.Logger.Info($"[{WallpaperWindowHandle}][ECmode][Closed] ECmode window closed.");
        }
    }
}
