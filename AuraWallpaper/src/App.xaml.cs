using AuraWallpaper.Helpers;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace AuraWallpaper
{
    /// <summary>
    /// No main window: the tray and the wallpaper windows are the whole UI. ShutdownMode is
    /// OnExplicitShutdown, so the program ends only through Program.ExitApplication.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Hosts AuraWallpaperAPI for the service's Save &amp; Apply.
        /// </summary>
        private static EasyPipes.Server PipeServer;

        public App()
        {
            InitializeComponent();
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            // The tray menu is WinForms: its click handlers fail through here, not the dispatcher.
            System.Windows.Forms.Application.ThreadException += delegate (object sender, ThreadExceptionEventArgs e)
            {
                GlobalFunction.Logger.Error("[App] Unhandled tray exception: {0}", e.Exception.ToString());
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            GlobalFunction.Logger.Info("[App][OnStartup] Startup.");

            // The library scan reads the user id the vendor service sends once connected; the
            // installer waits the same second after Start.
            ACSSocketClient.GetInstance().Start();
            Thread.Sleep(1000);

            // The library scan reads the sync status: a saved Aura Sync effect shows as Rainbow
            // while the status is Fail.
            GlobalVariable.CurrentDisplayMode = GlobalFunction.IniHelper.LoadDisplayMode();
            Program.ServiceStatus = GlobalFunction.IniHelper.LoadAWPSStatus();
            GlobalVariable.SyncStatus = GlobalFunction.IniHelper.LoadSyncStatus();
            GlobalVariable.IsNeedUpdateAWCNow = GlobalFunction.IniHelper.LoadIsAWCInstalled();
            // Save & Apply from the editor while the program was off: the service wrote the choice
            // into the ini, started the program to apply it and told the editor the status is on.
            if (GlobalFunction.IniHelper.LoadEditorSaveApplyFlag())
            {
                GlobalFunction.Logger.Info("[App][OnStartup] EditorSaveApplyFlag -> status on.");
                Program.ServiceStatus = true;
                GlobalFunction.IniHelper.SaveAWPSStatus(true);
                GlobalFunction.AdminOperation(AdminOperations.UpdateEnableWallpaperRegistry, true, "");
                GlobalFunction.IniHelper.SaveEditorSaveApplyFlag(false);
            }

            GlobalVariable.CurrentScreens = ScreenHelper.GetDisplayMonitors().Select(m => new ScreenModel(m)).ToList();
            GlobalFunction.InitWallpaperItems();

            Systray.Init();

            // Both listeners block for good, each on its own thread.
            new Thread(SocketListener.StartListening) { IsBackground = true }.Start();
            new Thread(WebViewSocketListener.StartListening) { IsBackground = true }.Start();

            // Setting the idle time starts idle detection with it.
            GlobalVariable.DefaultIdletime = GlobalFunction.IniHelper.LoadDefaultIdleTime();

            PipeServer = new EasyPipes.Server(EnginePipe.Name);
            PipeServer.RegisterService<IAuraWallpaper>(new AuraWallpaperAPI());
            PipeServer.Start();

            if (Program.ServiceStatus)
            {
                GlobalFunction.CurrentModeApplyWallpaper(SetupWallpaperBehavior.SaveIni);
                Systray.WatchHandleTimer.Start();
            }
            GlobalFunction.Logger.Info("[App][OnStartup] Startup done, status: {0}, mode: {1}.", Program.ServiceStatus, GlobalVariable.CurrentDisplayMode);
        }

        /// <summary>
        /// Socket, pipe and timer work all run on the dispatcher; a fault in one is logged and the
        /// program goes on.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            GlobalFunction.Logger.Error("[App] Unhandled exception: {0}", e.Exception.ToString());
            e.Handled = true;
        }
    }
}
