/*
 * Hosts the reader-access service core inside a tray icon and decides whether to run it at all.
 * The constructor reads the service and tray configuration and shapes the context menu. Load opens
 * the log sinks and starts a background thread that waits on stopEvent. The first timerHide tick
 * hides the splash and, depending on install flavour, creates and starts the core with this form
 * as its host. Every exit path (Exit menu, auto-kill timer, StopRequest) only sets stopEvent, and
 * that thread then stops the core and closes the form. NotifyUser and BroadcastEventMessage are
 * the host entry points that reach the user, and the second one types tag data into the active
 * window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows.Forms;

using CompanionService;
using CompanionService.Config;
using CompanionService.Library;
using CompanionService.Library.Reader;
using CompanionService.Status;

using PridaFen;

using static VeldaNix.LibCs.T;

namespace CompanionServiceTray
{
	public partial class CompanionServiceTrayForm : Form, ICompanionServiceBase
	{
		/// <summary>
		/// Balloon duration in seconds, used by NotifyUser when a caller passes a timeout of 0.
		/// </summary>
		public int DefaultNotificationTime = 5;
		public const string DefaultNotificationTitle = "VeldaNix Companion";

		/// <summary>
		/// Stays null in the background-service flavour, after an invalid configuration and after a
		/// failed Start. It is also set back to null once stopped, which is why every user except
		/// GetUniqueId and GetPublicKey checks it first.
		/// </summary>
		private CompanionServiceCore serviceCore;
		private CompanionServiceConfig serviceConfig;
		private CompanionServiceTrayConfig trayConfig;
		private string applicationFileName;

		private bool admin;
		private bool global;
		private bool show_splash;

		/// <summary>
		/// Shared shutdown signal: set by miClose, timerKill and StopLater, and consumed once by
		/// StopEventMonitor, which then closes it and sets it to null.
		/// </summary>
		private EventWaitHandle stopEvent;
		private Thread stopThread;

		Logger logger;

		public CompanionServiceTrayForm(bool admin, bool global, EventWaitHandle stopEvent, int autokill)
		{
			logger = new Logger(this);

			InitializeComponent();

			lbLibraryVersion.Text = ModuleInfo.LongVersion;

			this.admin = admin;
			this.global = global;
			this.stopEvent = stopEvent;
			// The thread is only started in Load, once the window handle exists, because
			// StopEventMonitor ends with Invoke and Invoke needs a created handle. As a background
			// thread it does not keep the process alive on its own.
			this.stopThread = new Thread(StopEventMonitor);
			this.stopThread.IsBackground = true;
			this.stopThread.Name = "CompanionServiceTray.StopEventMonitor";

			// The form and notify icons are loaded from executable...
			this.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
			this.notifyIcon.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);

			logger.debug("Loading configuration...");

			// Load the configuration
			serviceConfig = new CompanionServiceConfig();
			trayConfig = new CompanionServiceTrayConfig(global);

			// Get the default application
			applicationFileName = serviceConfig.ApplicationDirectory + Path.DirectorySeparatorChar + "VeldaNix Companion.exe";

			// When already elevated, the images are removed from the three items whose commands
			// would otherwise get --elevate appended.
			if (admin)
			{
				logger.debug("Running as admin: yes");

				miGlobalOptions.Image = null;
				miServiceStart.Image = null;
				miServiceStop.Image = null;
			}
			else
			{
				logger.debug("Running as admin: no");
			}

			logger.debug("Installation flavour: {0}", serviceConfig.InstallFlavour);

			switch (serviceConfig.InstallFlavour)
			{
				case CompanionServiceConfig.EInstallFlavour.FLAVOUR_APPLICATION_ONLY:
					miOptions.Visible = false;
					miGlobalOptions.Visible = false;
					break;

				case CompanionServiceConfig.EInstallFlavour.FLAVOUR_APPLICATION_AND_TRAY:
					miOptions.Visible = true;
					miGlobalOptions.Visible = false;
					break;

				case CompanionServiceConfig.EInstallFlavour.FLAVOUR_SERVICE:
				case CompanionServiceConfig.EInstallFlavour.FLAVOUR_BG_SERVICE:
					miOptions.Visible = false;
					if (trayConfig.DisableOptionsIfNotAdmin)
						miGlobalOptions.Visible = admin;
					else
						miGlobalOptions.Visible = true;
					break;
			}

			// miServiceStart and miServiceStop still have their designer visibility here, because
			// contextMenuStrip_Opening only recomputes them each time the menu opens.
			miSeparatorOptions.Visible = miOptions.Visible || miGlobalOptions.Visible || miServiceStart.Visible || miServiceStop.Visible;
			// The bold item marks the default action, and it matches the priority used by
			// notifyIcon_DoubleClick: the local application if its file exists, otherwise the web
			// application.
			miOpenApp.Enabled = File.Exists(applicationFileName);
			if (miOpenApp.Enabled)
			{
				miOpenApp.Font = new Font(miOpenApp.Font, miOpenApp.Font.Style | FontStyle.Bold);
			}
			else if (miOpenWeb.Enabled)
			{
				miOpenWeb.Font = new Font(miOpenWeb.Font, miOpenWeb.Font.Style | FontStyle.Bold);
			}

			if (serviceConfig.LogFileLevel > 0)
			{
				miOpenLogDirectory.Visible = true;
				// A failure to create the log folder is ignored, and the menu item is then
				// disabled if the folder is still missing.
				try
				{
					Directory.CreateDirectory(serviceConfig.LogDirectory);
				}
				catch (Exception) { }
				miOpenLogDirectory.Enabled = Directory.Exists(serviceConfig.LogDirectory);
			}
			else
			{
				miOpenLogDirectory.Visible = false;
			}

			// The command-line flag is checked before the configuration; both can only disable
			// Exit, never enable it.
			if (Program.no_exit_menu)
			{
				logger.debug("Exit disabled by command line");
				miClose.Enabled = false;
			}
			else if (trayConfig.DisableExitMenu)
			{
				logger.debug("Exit disabled by configuration");
				miClose.Enabled = false;
			}
			else
			{
				miClose.Enabled = true;
			}

			if (Program.no_splash)
			{
				logger.debug("Splash screen disabled by command line");
			}
			else if (trayConfig.DisableSplashScreen)
			{
				logger.debug("Splash screen disabled by configuration");
			}
			else
			{
				show_splash = true;
			}

			// autokill is in seconds, so 30 gives a 30000 ms one-shot timer whose tick sets
			// stopEvent.
			if (autokill > 0)
			{
				timerKill.Interval = 1000 * autokill;
				timerKill.Enabled = true;
			}
		}

		/// <summary>
		/// Blocks until stopEvent is set, then stops and disposes the core on this thread. Close is
		/// marshalled to the UI thread, where FormClosing then finds serviceCore already null.
		/// </summary>
		void StopEventMonitor()
		{
			logger.debug("Background thread is now waiting for stop event...");
			stopEvent.WaitOne();
			logger.debug("Stop event catched!");
			stopEvent.Close();
			stopEvent = null;

			if (serviceCore != null)
			{
				logger.trace("Stopping the service");
				serviceCore.Stop("StopEventFired");
				serviceCore.Dispose();
				serviceCore = null;
			}

			logger.trace("Closing the application");
			Invoke(new Action(delegate () { this.Close(); }));
		}

		public string GetMode()
		{
			return "tray";
		}

		public string GetUniqueId()
		{
			// Unlike the other members, these two read serviceCore without a null check, so they
			// only work while a core exists.
			return serviceCore.UniqueId;
		}

		public string GetPublicKey()
		{
			return serviceCore.PublicKey;
		}

		private async void StopLater(int time_ms)
		{
			await Task.Delay(time_ms);
			stopEvent.Set();
		}

		/// <summary>
		/// Only acts while an in-process core exists. The call returns at once and stopEvent is set
		/// about one second later from a pool thread.
		/// </summary>
		public void StopRequest(string reason, bool restart)
		{
			if (serviceCore != null)
			{
				Logger.Info("Stop requested (reason: {0})", reason);
				Task.Run(() => StopLater(1000)).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// timeout -1 shows a modal message box with ServiceNotification, 0 becomes
		/// DefaultNotificationTime, and any other value is in seconds. For example, 0 becomes 5 and
		/// is passed as 5000 ms to ShowBalloonTip. Icon names are compared in lower case, and
		/// unknown names give no icon.
		/// </summary>
		public void NotifyUser(int timeout, string title, string text, string icon)
		{
			logger.trace("User notification (title={0}, text={1}, icon={2}, timeout={3})", title, text, icon, timeout);

			if (String.IsNullOrEmpty(title))
				title = DefaultNotificationTitle;

			if (timeout == -1)
			{
				MessageBoxIcon icon2;
				switch (icon.ToLower())
				{
					default: icon2 = MessageBoxIcon.None; break;
					case "info": icon2 = MessageBoxIcon.Asterisk; break;
					case "warning": icon2 = MessageBoxIcon.Exclamation; break;
					case "error": icon2 = MessageBoxIcon.Hand; break;
				}
				MessageBox.Show(text, title, MessageBoxButtons.OK, icon2, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
			}
			else
			{
				ToolTipIcon icon2;
				switch (icon.ToLower())
				{
					default: icon2 = ToolTipIcon.None; break;
					case "info": icon2 = ToolTipIcon.Info; break;
					case "warning": icon2 = ToolTipIcon.Warning; break;
					case "error": icon2 = ToolTipIcon.Error; break;
				}
				if (timeout == 0)
					timeout = DefaultNotificationTime;
				notifyIcon.ShowBalloonTip(1000 * timeout, title, text, icon2);
			}
		}

		private void CompanionServiceTrayForm_Load(object sender, EventArgs e)
		{
			// Without a splash, the window is moved just off-screen and timerHide fires after 10
			// ms instead of the designer's 2000 ms, so startup is not delayed.
			if (!show_splash)
			{
				this.Top = -10 - this.Height;
				this.Left = -10 - this.Width;
				this.timerHide.Interval = 10;
			}

			// Log sinks are opened here, before timerHide creates the core, so the core's startup
			// is logged.
			if (serviceConfig.LogFileLevel > 0)
				Logger.OpenLogFile(Logger.IntToLevel(serviceConfig.LogFileLevel),
					Path.Combine(serviceConfig.LogDirectory, serviceConfig.LogFileName),
					serviceConfig.LogFileDate,
					serviceConfig.LogFilePurge);

			if ((serviceConfig.SysLogLevel > 0) && !string.IsNullOrEmpty(serviceConfig.SysLogServer))
				Logger.OpenSysLog(Logger.IntToLevel(serviceConfig.SysLogLevel),
					serviceConfig.SysLogServer);

			stopThread.Start();
		}

		/// <summary>
		/// Covers a close that does not come through StopEventMonitor, so an in-process core is
		/// never left running after the window closes.
		/// </summary>
		private void CompanionServiceTrayForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (serviceCore != null)
			{
				serviceCore.Stop("ClosingTray");
				serviceCore.Dispose();
				serviceCore = null;
			}

			// The icon leaves the tray with the form, not later from the finalizer
			notifyIcon.Visible = false;
			notifyIcon.Dispose();
		}

		private void timerHide_Tick(object sender, EventArgs e)
		{
			// One-shot: the timer is disabled first so the core is created only once.
			timerHide.Enabled = false;

			this.Hide();

			CompanionServiceBackgroundStatus status;
			// Runs the service executable with --status and parses its JSON output. Any failure is
			// only logged as a warning, and startup continues.
			try
			{
				var output = CompanionServiceUtils.ExecToString("VeldaNixCompanionSvc.exe", "--status");
				status = JsonConvert.DeserializeObject<CompanionServiceBackgroundStatus>(output);
			}
			catch
			{
				logger.warning("Failed to get the Status of the VeldaNix Companion Service");
			}

			if (!serviceConfig.IsValid())
			{
				logger.error("VeldaNix Companion Service is not correctly installed");
				MessageBox.Show(this,
					_("The configuration of the VeldaNix Companion Service is invalid. Please use the Option screen to correct the errors, or run the setup again."),
					CompanionServiceTrayForm.DefaultNotificationTitle,
					MessageBoxButtons.OK,
					MessageBoxIcon.Error);
			}
			else
			{
				// Every flavour except the background service runs the core inside this process.
				// With the background service, the tray only offers menus, and serviceCore stays
				// null.
				switch (serviceConfig.InstallFlavour)
				{
					case CompanionServiceConfig.EInstallFlavour.FLAVOUR_APPLICATION_ONLY:
					case CompanionServiceConfig.EInstallFlavour.FLAVOUR_APPLICATION_AND_TRAY:
					case CompanionServiceConfig.EInstallFlavour.FLAVOUR_SERVICE:
						logger.info("Launching VeldaNix Companion Service as tray icon");
						logger.debug("Creating the service core object");
						serviceCore = new CompanionServiceCore(serviceConfig);
						break;

					case CompanionServiceConfig.EInstallFlavour.FLAVOUR_BG_SERVICE:
						logger.info("VeldaNix Companion Service shall be running as a background service");
						break;

					default:
						logger.error("VeldaNix Companion Service is not correctly installed");
						break;
				}

				if (serviceCore != null)
				{
					logger.debug("Starting the service core object");
					// Start receives this form as its host. On failure, serviceCore is reset to
					// null so the Exit prompt, StopRequest and FormClosing treat the tray as
					// running no core.
					if (!serviceCore.Start(this))
					{
						MessageBox.Show(this,
							_("The Companion tray has been unable to start the Companion Service. Please use the Configuration screen to correct the errors."),
							CompanionServiceTrayForm.DefaultNotificationTitle,
							MessageBoxButtons.OK,
							MessageBoxIcon.Error);
						serviceCore = null;
					}
					else
					{
						logger.debug("The service core object is running");
					}
				}
			}
		}

		private void miStatus_Click(object sender, EventArgs e)
		{
			StatusForm.DoShowDetached();
		}

		private void miAbout_Click(object sender, EventArgs e)
		{
			AboutForm.DoShowDetached();
		}

		private void miClose_Click(object sender, EventArgs e)
		{
			// Repeats the configuration check that disabled the menu item. Exiting only sets
			// stopEvent, and StopEventMonitor does the actual shutdown.
			if (trayConfig.DisableExitMenu)
				return;

			bool confirmed = false;
			if (Program.no_exit_confirm)
				confirmed = true;
			else if (trayConfig.DisableExitConfirm)
				confirmed = true;

			if (!confirmed)
			{
				DialogResult result;

				// With a core running, the stronger warning explains that applications lose access
				// to readers. In both prompts the default button is No.
				if (serviceCore != null)
				{
					result = MessageBox.Show(this,
						_("Exiting VeldaNix Companion Service tray with prevent all the applications to access the VeldaNix devices and PC/SC readers through the Companion Service. Are you sure you want to exit?"),
						this.Text,
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Warning,
						MessageBoxDefaultButton.Button2);
				}
				else
				{
					result = MessageBox.Show(this,
						_("Are you sure you want to exit VeldaNix Companion Service tray?"),
						this.Text,
						MessageBoxButtons.YesNo,
						MessageBoxIcon.Question,
						MessageBoxDefaultButton.Button2);
				}

				if (result == DialogResult.Yes)
					confirmed = true;
			}

			if (confirmed)
				stopEvent.Set();
		}

		private void contextMenuStrip_Opening(object sender, CancelEventArgs e)
		{
			// Re-reads the background service state every time the menu opens, so Start is shown
			// only when it is installed and stopped, and Stop only when it is running.
			var status = CompanionServiceBackgroundStatus.Read();

			miServiceStart.Visible = status.Installed && !status.Running;
			miServiceStop.Visible = status.Installed && status.Running;
		}

		private void miServiceStart_Click(object sender, EventArgs e)
		{
			var cmdline = "--start";
			// Without admin rights the command line becomes "--start --elevate". The process is
			// detached, so the tray does not wait for it.
			if (!admin)
				cmdline += " --elevate";
			CompanionServiceUtils.ExecDetached("VeldaNixCompanionSvc.exe", cmdline);
		}

		private void miServiceStop_Click(object sender, EventArgs e)
		{
			var cmdline = "--stop";
			if (!admin)
				cmdline += " --elevate";
			CompanionServiceUtils.ExecDetached("VeldaNixCompanionSvc.exe", cmdline);
		}

		private void miWebSite_Click(object sender, EventArgs e)
		{
			var url = "https://www.vendor.example";
			logger.trace("Launching " + url);
			Process.Start(url);
		}

		private void miOpenApp_Click(object sender, EventArgs e)
		{
			logger.trace("Launching " + applicationFileName);
			Process.Start(applicationFileName);
		}

		private void miOpenWeb_Click(object sender, EventArgs e)
		{
			var url = serviceConfig.ParameterizedServerUrl;
			logger.trace("Launching " + url);
			Process.Start(url);
		}

		private void miOptions_Click(object sender, EventArgs e)
		{
			CompanionServiceOptionsForm.DoShowDetached(admin, global);
		}

		private void miGlobalOptions_Click(object sender, EventArgs e)
		{
			var cmdline = "--options-global";
			if (!admin)
				cmdline += " --elevate";
			CompanionServiceUtils.ExecDetached("VeldaNixCompanionTray.exe", cmdline);
		}

		/// <summary>
		/// Same priority as the bold item chosen in the constructor; with neither enabled, the
		/// double-click does nothing.
		/// </summary>
		private void notifyIcon_DoubleClick(object sender, EventArgs e)
		{
			if (miOpenApp.Enabled)
				miOpenApp_Click(sender, e);
			else if (miOpenWeb.Enabled)
				miOpenWeb_Click(sender, e);
		}

		private void miOpenLogDirectory_Click(object sender, EventArgs e)
		{
			Process.Start(serviceConfig.LogDirectory);
		}

		private void timerKill_Tick(object sender, EventArgs e)
		{
			// One-shot: disabled before signalling, so the stop is requested only once.
			timerKill.Enabled = false;
			stopEvent.Set();
		}

		/// <summary>
		/// SendKeys.SendWait blocks until the keys are processed. Prefix and suffix are read as
		/// SendKeys syntax, so characters such as +, ^, %, ~ and braces act as modifiers or key
		/// codes, while tag data is escaped and typed as literal text. Failures are only logged.
		/// </summary>
		private void KeyboardWedge(string keys)
		{
			try
			{
				SendKeys.SendWait(keys);
			}
			catch (Exception ex)
			{
				logger.error("Keyboard wedge failed ({0})", ex.Message);
			}
		}

		private static string EscapeSendKeys(string text)
		{
			var sb = new System.Text.StringBuilder();
			foreach (var c in text)
			{
				if ("+^%~(){}[]".IndexOf(c) >= 0)
					sb.Append('{').Append(c).Append('}');
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Only Reader.TagRead is handled. TagData and TagDetails are left out of events that have
		/// none, and they read as null. Any exception is caught and logged, so a malformed message
		/// never reaches the caller.
		/// </summary>
		public void BroadcastEventMessage(string json_message)
		{
			try
			{
				var message = JObject.Parse(json_message);

				switch (message["event"].ToString())
				{
					case @"Reader.TagRead":
						if (serviceConfig.Settings.KeyboardWedgeEnabled)
						{
							var is_remove = message["params"]["IsRemove"].ToString();
							var tag_id = message["params"]["TagId"].ToString();
							var tag_data = message["params"]["TagData"]?.ToString();
							var tag_details = message["params"]["TagDetails"]?.ToString();

							var remove = false;
							// An empty IsRemove counts as an arrival, and removal events type
							// nothing.
							if (!string.IsNullOrEmpty(is_remove))
								remove = StrUtils.ReadBoolean(is_remove);

							if (!remove)
							{
								string chars = null;

								logger.trace("Tag read");
								if (!string.IsNullOrEmpty(tag_id))
									logger.trace("\tId={0}", tag_id);
								if (!string.IsNullOrEmpty(tag_data))
									logger.trace("\tData={0}", tag_data);
								if (!string.IsNullOrEmpty(tag_details))
									logger.trace("\tDetails={0}", tag_details);

								// The field name is matched in lower case with or without the
								// "tag" prefix. For example, "TagId" becomes "tagid" and selects
								// tag_id, so with the suffix "{ENTER}" the id is typed followed by
								// Enter. An unknown name leaves chars null and nothing is typed.
								switch (serviceConfig.Settings.KeyboardWedgeReaderField.ToLower())
								{
									case @"id":
									case @"tagid":
										chars = tag_id;
										break;

									case @"data":
									case @"tagdata":
										chars = tag_data;
										break;

									case @"details":
									case @"tagdetails":
										chars = tag_details;
										break;
								}

								if (!string.IsNullOrEmpty(chars))
									KeyboardWedge(serviceConfig.Settings.KeyboardWedgePrefix + EscapeSendKeys(chars) + serviceConfig.Settings.KeyboardWedgeSuffix);
							}
						}
						break;
				}
			}
			catch (Exception ex)
			{
				logger.error("Internal message is invalid ({0})", ex.Message);
			}
		}
	}
}
