/*
 * Starts the Companion tray (CompanionServiceTrayForm). Options: --no-splash, --no-exit-menu, --no-exit-confirm,
 * --autokill=SECONDS (exit after that time). --stop sets the stop event of the running tray, which exits.
 * --options-global shows only the options window for the machine-wide scope. --elevate is accepted and ignored.
 */
using System;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

using VeldaNix.LibCs;

using CompanionService.Config;

namespace CompanionServiceTray
{
	static class Program
	{
		public static bool no_splash;
		public static bool no_exit_menu;
		public static bool no_exit_confirm;

		/// <summary>
		/// Named so that "--stop" in another process of the same session reaches the running tray (Windows only:
		/// Mono shares no named event between processes).
		/// </summary>
		const string StopEventName = "VeldaNixCompanionTrayStop";

		[STAThread]
		static void Main(string[] args)
		{
			bool stop = false;
			bool options_global = false;
			int autokill = 0;

			Logger.ReadArgs(args);
			foreach (string arg in args)
			{
				if (arg == "--stop")
					stop = true;
				else if (arg == "--options-global")
					options_global = true;
				else if (arg == "--no-splash")
					no_splash = true;
				else if (arg == "--no-exit-menu")
					no_exit_menu = true;
				else if (arg == "--no-exit-confirm")
					no_exit_confirm = true;
				else if (arg.StartsWith("--autokill="))
					autokill = int.Parse(arg.Substring(11));
			}

			if (stop)
			{
				EventWaitHandle runningStopEvent;
				if (EventWaitHandle.TryOpenExisting(StopEventName, out runningStopEvent))
					runningStopEvent.Set();
				else
					Logger.Warning("The Companion tray is not running");
				return;
			}

			bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			if (options_global)
			{
				Application.Run(new CompanionServiceOptionsForm(admin, true));
				return;
			}

			// The machine-wide flavours read the tray settings that --options-global writes.
			bool global = new CompanionServiceConfig().InstallFlavour >= CompanionServiceConfig.EInstallFlavour.Global;
			EventWaitHandle stopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName);
			Application.Run(new CompanionServiceTrayForm(admin, global, stopEvent, autokill));
		}
	}
}
