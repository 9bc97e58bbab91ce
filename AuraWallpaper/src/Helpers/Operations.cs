/*
 * Turns string-array messages into tray menu, wallpaper and lighting-effect actions.
 * BehaviorIdentify reads the message type from buffer[1] and its arguments from later slots, then
 * calls the matching handler. Nearly all work is posted with BeginInvoke to the WPF dispatcher, so
 * it runs on the UI thread after the caller has returned. SetWallpaper maps the effect code and
 * applies per-screen settings. It then goes through Effect_Click_behavior or
 * AuraSyncBtn_Click_behavior, and each of these first calls Wp_Click_behavior to rebuild the mode
 * menu before queuing its own step. State is shared through static members of Systray,
 * SystrayViewModel and GlobalVariable.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.IO;
using global::System.Linq;
using global::System.Threading;
using global::System.Windows;
using global::System.Windows.Forms;
using global::System.Windows.Threading;
using global::AuraWallpaper.Properties;
using global::Newtonsoft.Json;
using Application = global::System.Windows.Application;

namespace AuraWallpaper.Helpers
{
	internal class Operations
	{
		/// <summary>
		/// The type name is parsed ignoring case; an unknown name makes Enum.Parse throw, and a
		/// buffer shorter than two elements throws on indexing.
		/// </summary>
		public static void BehaviorIdentify(string[] buffer)
		{
			switch ((WVMSG_TYPE)Enum.Parse(typeof(WVMSG_TYPE), buffer[1], true))
			{
			// These types are accepted but do nothing here.
			case WVMSG_TYPE.SAVEALLSETTING:
			case WVMSG_TYPE.SAVEIDLETIME:
			case WVMSG_TYPE.SAVEDISPLAY:
			case WVMSG_TYPE.SAVEPROFILE:
			case WVMSG_TYPE.GETDISPLAY:
			case WVMSG_TYPE.STORAGE:
			case WVMSG_TYPE.EXECUTE:
				break;
			case WVMSG_TYPE.SWBTN:
				Operations.Turn_ONorOFF(buffer[2]);
				return;
			// Arguments sit at even slots: buffer[2] is the title, buffer[4] the effect code and
			// buffer[6] the screens JSON. A buffer of length 5 gives the effect from buffer[4] and
			// screens "". The library is rescanned first so the title lookup sees current items.
			case WVMSG_TYPE.SETWALLPAPER:
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
				{
					Systray.RescanWallpaperItems();
					Operations.SetWallpaper(buffer[2], (buffer.Length > 4) ? buffer[4] : "", (buffer.Length > 6) ? buffer[6] : "");
				}));
				return;
			case WVMSG_TYPE.SETIDLETIME:
				Operations.Setting_IdleTime(buffer[2]);
				return;
			case WVMSG_TYPE.RESCAN:
				Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
				{
					Systray.RescanWallpaperItems();
				}));
				// Ends the same way as return, since nothing follows the switch.
				break;
			default:
				return;
			}
		}

		/// <summary>
		/// Only "0" turns the service off; any other value turns it on. An exception is logged, and
		/// a failure midway can leave the state half-switched.
		/// </summary>
		public static void Turn_ONorOFF(string status)
		{
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
			{
				try
				{
					if (status == "0")
					{
						GlobalFunction.Logger.Info("[Device Page][Turn_ONorOFF] turn off.");
						Program.ServiceStatus = false;
						// Change with Infinite for both times halts the carousel timer without
						// disposing it.
						CarouselMode.CarTimer.Change(Timeout.Infinite, Timeout.Infinite);
						SetupWallpaper.TerminateAllWallpapers();
						GlobalFunction.IniHelper.SaveAWPSStatus(false);
						GlobalFunction.Logger.Info("Save Last Setting: Status -> off");
						GlobalFunction.AdminOperation(AdminOperations.UpdateEnableWallpaperRegistry, false, "");
						GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup, false, "");
						// This runs on the UI thread, so the pause blocks it for one second
						// between the two requests.
						Thread.Sleep(1000);
						GlobalFunction.ACS_SendRequest(ACSAuraRequest.Data_Status, false, "off");
						// While off, only the disable button, which is checked, and OpenAc stay
						// enabled.
						foreach (object obj in Systray.NotifyIcon.ContextMenuStrip.Items)
						{
							ToolStripMenuItem toolStripMenuItem = obj as ToolStripMenuItem;
							if (toolStripMenuItem != null)
							{
								if (toolStripMenuItem == Systray.DisableServiceBtn)
								{
									toolStripMenuItem.Enabled = true;
									toolStripMenuItem.Checked = true;
								}
								else if (toolStripMenuItem == Systray.OpenAc)
								{
									toolStripMenuItem.Enabled = true;
								}
								else
								{
									toolStripMenuItem.Enabled = false;
								}
							}
						}
						SystrayViewModel.IdleDetector.IdleDectionStop();
						Systray.WatchHandleTimer.Stop();
					}
					else
					{
						GlobalFunction.Logger.Info("[Device Page][Turn_ONorOFF] turn on.");
						Systray.NotifyIcon.Visible = true;
						Program.ServiceStatus = true;
						Systray.DisableServiceBtn.Checked = false;
						GlobalFunction.IniHelper.SaveAWPSStatus(true);
						GlobalFunction.Logger.Info("Save Last Setting: Status -> on");
						GlobalFunction.AdminOperation(AdminOperations.UpdateEnableWallpaperRegistry, true, "");
						// Turning on re-enables every menu item.
						foreach (object obj in Systray.NotifyIcon.ContextMenuStrip.Items)
						{
							ToolStripMenuItem toolStripMenuItem = obj as ToolStripMenuItem;
							if (toolStripMenuItem != null)
							{
								toolStripMenuItem.Enabled = true;
							}
						}
						// The current wallpaper's effect is restarted; Ingroup is sent only when
						// SyncStatus is not already "1" for Aura Sync, or "0" otherwise.
						if (SystrayViewModel.NowPlayWallpaper != null)
						{
							if (SystrayViewModel.NowPlayWallpaper.Effect == EffectType.AuraSync)
							{
								if (SystrayViewModel.SyncStatus != "1")
								{
									GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup, true, "");
								}
								Systray.StartAuraSyncMode();
								SystrayViewModel.SetupDesktop_SetWallpaper(SetupWallpaperBehavior.Normal);
							}
							else
							{
								if (SystrayViewModel.SyncStatus != "0")
								{
									GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup, false, "");
								}
								Systray.StartECmode(SystrayViewModel.NowPlayWallpaper.Effect);
								SystrayViewModel.SetupDesktop_SetWallpaper(SetupWallpaperBehavior.Normal);
							}
						}
						// The "on" status is sent whether or not a wallpaper was restarted.
						GlobalFunction.ACS_SendRequest(ACSAuraRequest.Data_Status, false, "on");
						// Idle detection restarts only when UserPowerStatus is false and the idle
						// time is not never (-1). A new detector replaces the old one, stopped first,
						// since the settings page's SETMODE may have started one while off.
						if (!Systray.UserPowerStatus && GlobalVariable.DefaultIdletime != -1)
						{
							GlobalFunction.Logger.Info("[Systray][Init] Startup -> IdleDectionBegin.");
							SystrayViewModel.IdleDetector.IdleDectionStop();
							SystrayViewModel.IdleDetector = new IdleDetection();
							SystrayViewModel.IdleDetector.IdleDectionBegin();
						}
						Systray.WatchHandleTimer.Start();
					}
				}
				catch (Exception ex)
				{
					GlobalFunction.Logger.Error("[Device Page][Turn_ONorOFF] Fail Ex: {0}", ex.ToString());
				}
			}));
		}

		/// <summary>
		/// wallpaperName is the wallpaper title. effectCode runs from "0" to "5", and unknown codes
		/// give Rainbow. Code "5" takes the Aura Sync path instead of an effect.
		/// </summary>
		public static void SetWallpaper(string wallpaperName, string effectCode, string screensJson)
		{
			string effect = "None";
			int clickBehavior = 1;
			switch (effectCode)
			{
			case "0":
				effect = Resources.Static;
				break;
			case "1":
				effect = Resources.Breathing;
				break;
			case "2":
				effect = Resources.Strobing;
				break;
			case "3":
				effect = Resources.Color_Cycle;
				break;
			case "4":
				effect = Resources.Rainbow;
				break;
			case "5":
				effect = Resources.AURA_SYNC;
				// clickBehavior 0 routes to AuraSyncBtn_Click_behavior below; every other code
				// keeps 1 and takes the effect path.
				clickBehavior = 0;
				break;
			default:
				effect = Resources.Rainbow;
				break;
			}
			// An empty string skips the per-screen settings. Entry i of the JSON updates
			// remainingScreens[i], so screens past the list's end keep their settings.
			if (screensJson != "")
			{
				List<ScreenTemp> screenSettings = JsonConvert.DeserializeObject<List<ScreenTemp>>(screensJson);
				for (int i = 0; i < screenSettings.Count; i++)
				{
					SystrayViewModel.remainingScreens[i].Apply = screenSettings[i].Checked;
					SystrayViewModel.remainingScreens[i].Scaler = GlobalFunction.StrScaler_En2WPF(screenSettings[i].Scaler);
				}
			}
			switch (clickBehavior)
			{
			case 0:
				Operations.AuraSyncBtn_Click_behavior(wallpaperName);
				return;
			case 1:
				Operations.Effect_Click_behavior(wallpaperName, effect);
				return;
			default:
				return;
			}
		}

		/// <summary>
		/// Forwards to idle_behavior, which does the conversion on the dispatcher.
		/// </summary>
		public static void Setting_IdleTime(string minutes)
		{
			Operations.idle_behavior(minutes);
		}

		/// <summary>
		/// Matches wallpaperName against menu item text and library titles. Rebuilds the mode submenu from
		/// the ECmode entries in the wallpaper's config.json, with Aura Sync added last and
		/// disabled when ServiceNeeded is false.
		/// </summary>
		public static void Wp_Click_behavior(string wallpaperName)
		{
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
			{
				GlobalFunction.Logger.Info("[Device Page][Wp_Click_behavior] Webview request rececive, Do Wp_Click_behavior, <arg> -> " + wallpaperName);
				// Titles must match exactly with case-sensitive Equals; with no match the menu and
				// the current wallpaper stay unchanged.
				WallpaperModel wallpaperModel = Program.WallpaperVM.WallpaperItems.FirstOrDefault((WallpaperModel libraryItem) => libraryItem.Title.Equals(wallpaperName));
				if (wallpaperModel == null)
				{
					GlobalFunction.Logger.Info("[Device Page][Wp_Click_behavior] No wallpaper titled " + wallpaperName + ", keep the current one.");
					return;
				}
				foreach (object obj in Systray.NotifyIcon.ContextMenuStrip.Items)
				{
					ToolStripMenuItem toolStripMenuItem = obj as ToolStripMenuItem;
					if (toolStripMenuItem != null)
					{
						// A menu item is checked only when its text equals the title; the disable
						// button mirrors the service being off.
						if (wallpaperName == toolStripMenuItem.Text)
						{
							toolStripMenuItem.Checked = true;
						}
						else if (toolStripMenuItem == Systray.DisableServiceBtn)
						{
							toolStripMenuItem.Checked = !Program.ServiceStatus;
						}
						else
						{
							toolStripMenuItem.Checked = false;
						}
					}
				}
				// The mode submenu is cleared before NowPlayWallpaper and the config change, so
				// entries from the previous wallpaper are dropped.
				Systray.ModeMenu.DropDownItems.Clear();
				SystrayViewModel.NowPlayWallpaper = wallpaperModel;
				GlobalVariable.WallpaperPath = SystrayViewModel.NowPlayWallpaper.AWPInfoFolderPath;
				// config.json is read from the new wallpaper's AWPInfoFolderPath and replaces
				// GlobalVariable.Config. Its ECmode array gives one menu item per entry, each
				// wired to Effect_Click.
				GlobalVariable.Config = JsonStorage<ConfigJsonModel>.LoadData(Path.Combine(GlobalVariable.WallpaperPath, "config.json"));
				for (int i = 0; i < GlobalVariable.Config.ECmode.Length; i++)
				{
					ToolStripMenuItem effectItem = Systray.SettingToolStripMenuItem(GlobalFunction.strParseEffectFromConfig(GlobalVariable.Config.ECmode[i]), Systray.TsmiEffectWidth, "", "aura_bg.png");
					effectItem.Click += Systray.Effect_Click;
					Systray.ModeMenu.DropDownItems.Add(effectItem);
				}
				// Each call builds a new AuraSyncBtn and replaces the reference in Systray.
				Systray.AuraSyncBtn = Systray.SettingToolStripMenuItem(Resources.AURA_SYNC, Systray.TsmiEffectWidth, "", "aura_bg.png");
				Systray.AuraSyncBtn.Click += Systray.AuraSyncBtn_Click;
				if (!SystrayViewModel.ServiceNeeded)
				{
					Systray.AuraSyncBtn.Enabled = false;
				}
				Systray.ModeMenu.DropDownItems.Add(Systray.AuraSyncBtn);
				Systray.ModeMenu.Enabled = true;
			}));
		}

		public static void Effect_Click_behavior(string wallpaperName, string effect)
		{
			// Wp_Click_behavior only queues the menu rebuild. Both steps are posted at Normal
			// priority, so the rebuild runs before the lookup below, which needs the new mode
			// items.
			Operations.Wp_Click_behavior(wallpaperName);
			Thread.Sleep(1000);
			// Stays this detached placeholder when no mode item's text equals effect.
			ToolStripMenuItem eff_item = new ToolStripMenuItem();
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
			{
				GlobalFunction.Logger.Info("[Device Page][Wp_Click_behavior] Webview request rececive, Do Effect_Click_behavior, <arg>  ");
				foreach (object obj in Systray.ModeMenu.DropDownItems)
				{
					ToolStripMenuItem toolStripMenuItem = obj as ToolStripMenuItem;
					// ToString of a menu item with text returns that text, so effect is compared
					// with each mode label.
					if (effect.Equals(toolStripMenuItem.ToString()))
					{
						eff_item = toolStripMenuItem;
					}
					toolStripMenuItem.Checked = false;
				}
				eff_item.Checked = true;
				// Sends Ingroup false unless SyncStatus is already "0", then starts the chosen
				// effect.
				if (SystrayViewModel.SyncStatus != "0")
				{
					GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup, false, "");
				}
				Systray.StartECmode(eff_item.ToString());
			}));
		}

		public static void AuraSyncBtn_Click_behavior(string wallpaperName)
		{
			// Follows the same two-step order as Effect_Click_behavior: the queued menu rebuild
			// runs before Aura Sync mode starts.
			Operations.Wp_Click_behavior(wallpaperName);
			Thread.Sleep(1000);
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
			{
				// Ingroup true is sent only when SyncStatus is not already "1".
				if (SystrayViewModel.SyncStatus != "1")
				{
					GlobalFunction.ACS_SendRequest(ACSAuraRequest.Ingroup, true, "");
				}
				Systray.StartAuraSyncMode();
			}));
		}

		/// <summary>
		/// minutes is the idle time, and "-1" is stored as -1. For example, "5" gives 5 × 60 × 1000 =
		/// 300000 ms. The detector is stopped here; setting GlobalVariable.DefaultIdletime starts a
		/// new one when the service is on and the time is not -1. Non-numeric input throws inside
		/// the try, leaving the old time and a stopped detector.
		/// </summary>
		public static void idle_behavior(string minutes)
		{
			Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
			{
				try
				{
					SystrayViewModel.IdleDetector.IdleDectionStop();
					if (minutes.Equals("-1"))
					{
						GlobalVariable.DefaultIdletime = -1.0;
					}
					else
					{
						GlobalVariable.DefaultIdletime = Convert.ToDouble(minutes) * 60.0 * 1000.0;
					}
				}
				catch (Exception)
				{
				}
			}));
		}
	}
}
