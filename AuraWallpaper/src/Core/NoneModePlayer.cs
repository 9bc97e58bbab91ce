/*
 * Adapts a NoneMode window to the IWallpaper interface for one screen. The constructor builds the
 * window. Show displays it, stores its window handle and raises WindowInitialized with Success set
 * to true. Close queues the closing on the WPF dispatcher and then drops the window. Pause and
 * Stop both call the window's Stop, and Terminate is the same as Close.
 */
using global::System;
using global::System.Diagnostics;
using global::System.Threading;
using global::System.Windows;
using global::System.Windows.Interop;
using global::System.Windows.Threading;

namespace AuraWallpaper.Core
{
	public class NoneModePlayer : IWallpaper
	{
		private nint HWND { get; set; }

		private NoneMode Player { get; set; }

		private WallpaperModel Model { get; set; }

		private AWPScreen Display { get; set; }

		public event EventHandler<WindowInitializedArgs> WindowInitialized;

		public NoneModePlayer(string filePath, WallpaperModel model, AWPScreen display, WallpaperScaler scaler)
		{
			bool IsSpanning = false;
			// Only a bounds height of exactly 1100 or 550 sets the spanning flag handed to
			// NoneMode.
			if (display.Bounds.Height == 1100 || display.Bounds.Height == 550)
			{
				IsSpanning = true;
			}
			this.Model = model;
			this.Display = display;
			this.Player = new NoneMode(filePath, scaler, this.Display.DeviceName, IsSpanning);
		}

		public void Close()
		{
			// Runs at Background priority on the UI thread, so Close returns before the window is
			// closed and Player is cleared.
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new ThreadStart(delegate
			{
				this.Player.Close();
				this.Player = null;
			}));
		}

		public nint GetHWND()
		{
			return this.HWND;
		}

		public string GetAuraWallpaperPropertyCopyPath()
		{
			return null;
		}

		public Process GetProcess()
		{
			return null;
		}

		public AWPScreen GetScreen()
		{
			return this.Display;
		}

		public WallpaperModel GetWallpaperData()
		{
			return this.Model;
		}

		public WallpaperType GetWallpaperType()
		{
			return this.Model.ConfigJson.FileType;
		}

		public void Pause()
		{
			this.Player.Stop();
		}

		public void Hide()
		{
			this.Player.Hide();
		}

		public void Play()
		{
			this.Player.Play();
		}

		public void SetHWND(nint hwnd)
		{
			this.HWND = hwnd;
		}

		public void SetScreen(AWPScreen display)
		{
			this.Display = display;
		}

		public void Show()
		{
			if (this.Player != null)
			{
				this.Player.Show();
				// The handle is read after Show because WindowInteropHelper.Handle is zero until
				// the window has been shown.
				this.HWND = new WindowInteropHelper(this.Player).Handle;
				EventHandler<WindowInitializedArgs> windowInitialized = this.WindowInitialized;
				if (windowInitialized == null)
				{
					return;
				}
				windowInitialized(this, new WindowInitializedArgs
				{
					Success = true,
					Error = null
				});
			}
		}

		public void Stop()
		{
			this.Player.Stop();
		}

		public void Terminate()
		{
			this.Close();
		}
	}
}
