/*
 * Stores tray-application settings as named values through the inherited config object, using the
 * machine-wide or per-user branch chosen by a flag fixed at construction. Each property reads or
 * writes its one key on every access, and this class keeps no copy of the values. Missing booleans
 * read as false and the interval as 0. The last check date is stored as a "yyyy-MM-dd" string and
 * reads back as DateTime.MinValue when it is missing or cannot be parsed.
 */
using Newtonsoft.Json;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using System;
using System.Security.AccessControl;

namespace CompanionService.Config
{
    public class CompanionServiceTrayConfig: CompanionConfig
    {
        /// <summary>
        /// Set only in the constructor, so every read and write made through one instance goes to
        /// the same branch.
        /// </summary>
        private bool global;

        public const string DisableSplashScreenKey = "TrayDisableSplashScreen";
        public const string DisableExitMenuKey = "TrayDisableExitMenu";
        public const string DisableExitConfirmKey = "TrayDontConfirmExit";
        public const string DisableOptionsIfNotAdminKey = "TrayNotAdminNoOptions";

        public const string AutoUpdateKey = "AutoUpdate";
        public const string VersionCheckIntervalKey = "VersionCheckInterval";
        public const string VersionCheckLastKey = "VersionCheckLast";

        public CompanionServiceTrayConfig(bool global)
        {
            this.global = global;
        }

        /// <summary>
        /// True maps to the machine branch and false to the user branch; every property calls this
        /// on each get and set.
        /// </summary>
        private ConfigBranch MyRegistryBranch()
        {
			if (global)
			{
				return ConfigBranch.Machine;
			}

			return ConfigBranch.User;
        }

        public bool DisableSplashScreen
        {
            set
            {
                config.WriteBoolean(MyRegistryBranch(), DisableSplashScreenKey, value);
            }
            get
            {
                return config.ReadBoolean(MyRegistryBranch(), DisableSplashScreenKey, false);
            }
        }

        public bool DisableExitMenu
        {
            set
            {
                config.WriteBoolean(MyRegistryBranch(), DisableExitMenuKey, value);
            }
            get
            {
                return config.ReadBoolean(MyRegistryBranch(), DisableExitMenuKey, false);
            }
        }

        public bool DisableExitConfirm
        {
            set
            {
                config.WriteBoolean(MyRegistryBranch(), DisableExitConfirmKey, value);
            }
            get
            {
                return config.ReadBoolean(MyRegistryBranch(), DisableExitConfirmKey, false);
            }
        }

        public bool DisableOptionsIfNotAdmin
        {
            set
            {
                config.WriteBoolean(MyRegistryBranch(), DisableOptionsIfNotAdminKey, value);
            }
            get
            {
                return config.ReadBoolean(MyRegistryBranch(), DisableOptionsIfNotAdminKey, false);
            }
        }

        public bool AutoUpdate
        {
            set
            {
                config.WriteBoolean(MyRegistryBranch(), AutoUpdateKey, value);
            }
            get
            {
                return config.ReadBoolean(MyRegistryBranch(), AutoUpdateKey, false);
            }
        }

        /// <summary>
        /// Stored as a plain integer with no unit attached here; a missing value reads as 0.
        /// </summary>
        public int VersionCheckInterval
        {
            set
            {
                config.WriteInteger(MyRegistryBranch(), VersionCheckIntervalKey, value);
            }
            get
            {
                return config.ReadInteger(MyRegistryBranch(), VersionCheckIntervalKey, 0);
            }
        }

        public DateTime VersionCheckLast
        {
            set
            {
                // Only the date part is written, so the time of day is lost: 14:30 on some day
                // reads back as midnight of that day.
                this.config.WriteString(MyRegistryBranch(), VersionCheckLastKey, value.ToString("yyyy-MM-dd"));
            }
            get
            {
                // The empty catch swallows any exception from reading or parsing, so malformed
                // stored text never makes this getter throw.
                try
                {
                    string txt = config.ReadString(MyRegistryBranch(), VersionCheckLastKey, "");
                    if (!string.IsNullOrEmpty(txt))
                    {
                        // The exact format and invariant culture match the setter, so the round
                        // trip does not depend on local date settings.
                        return DateTime.ParseExact(txt, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                catch
                {
                }
                // Acts as the result for a missing or bad value, and it is earlier than any real
                // stored date.
                return DateTime.MinValue;
            }
        }
    }
}
