/*
 * Persists the companion service's settings through the inherited config store, which keeps
 * separate User and Machine branches. The install flavour is read from both branches and cached in
 * _InstallFlavour, and it decides which branch the typed properties use. GetCurrentBranch maps the
 * flavour to a branch, and GetBranch applies that to every key except log keys, which can be
 * forced to Machine. Each property pairs a key with a default, and some derive values such as
 * ports, directories or a server URL with query parameters. Changing the flavour through the
 * setter or Init clears the cache, so the next read re-evaluates both branches.
 */
using CompanionService;
using Newtonsoft.Json;
using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

namespace CompanionService.Config
{
    public class CompanionServiceConfig : CompanionConfig
    {
        public const string UriScheme = "com.veldanix.companion";
        public const string LauncherFileName = "VeldaNixCompanion.exe";
        public const string ServiceFileName = "VeldaNixCompanionSvc.exe";
        public const string TrayFileName = "VeldaNixCompanionTray.exe";
        public const string StatusFileName = "PridaFen.exe";

        public const string VendorName = "VeldaNix";
        public const string ProductName = "Companion";

        /// <summary>
        /// Only five numeric values exist, -1 to 3. The later members are aliases of 0 to 3 under
        /// other naming schemes, so an alias compares equal to, and is handled by the same switch
        /// case as, the base member with the same number.
        /// </summary>
        public enum EInstallFlavour: int
          {
          Unknown = -1,
          Portable = 0,
          User = 1,
          Global = 2,
          System = 3,
          FLAVOUR_APPLICATION_ONLY = Portable,
          FLAVOUR_APPLICATION_AND_TRAY = User,
          FLAVOUR_SERVICE = Global,
          FLAVOUR_BG_SERVICE = System,
          SystemTrayAppOnly = Portable,
          SystemTrayAppAndService = User,
          SystemTrayAppAndServiceOnDemand = Global,
          SystemServiceOnly = System,
          WithoutServiceWithTray = Portable,
          WithServiceWithTray = User,
          WithServiceWithTrayAutoRun = Global,
          WithService = System
          };

        /// <summary>Where settings are read and written: in the branch of the install flavour (Auto) or in the Machine branch (GlobalOnly)</summary>
        public enum ReadConfigMode
        {
            Auto,
            GlobalOnly
        };

        /// <summary>
        /// Both default to Auto. With GlobalOnly, baseReadConfigMode sends every key to Machine,
        /// while logReadConfigMode sends only keys containing "Log" there.
        /// </summary>
        protected ReadConfigMode baseReadConfigMode = ReadConfigMode.Auto;
        protected ReadConfigMode logReadConfigMode = ReadConfigMode.Auto;
        
        public CompanionServiceSettings Settings;
        public CompanionServiceBindings Bindings;

        public const string InstallFlavourKey = "InstallFlavour";

        public const string UniqueIdKey = "UniqueId";
        public const string PrivateKeyKey = "PrivateKey";
        public const string ServiceDirectoryKey = "ServiceDirectory";
        public const string ApplicationDirectoryKey = "ApplicationDirectory";

        private const string RestApiEnabledKey = "HttpRestApiEnabled";
        private const string RestApiOpenKey = "HttpRestApiOpen";
        public const int DefaultRestPort = 3998;
        private const string RestApiPortKey = "HttpRestApiListenPort";

        private const string WebSocketEnabledKey = "WebSocketEnabled";
        private const string WebSocketOpenKey = "WebSocketOpen";
        public const int DefaultWebSocketPort = 3997;
        public const string WebSocketPortKey = "WebSocketListenPort";

        public const string DefaultServerUrl = "https://companion.vendor.example";
        public const string ServerUrlKey = "ServerUrl";

        public const string DataDirectoryKey = "DataDirectory";
        public const string ConfigHistoryKey = "ConfigHistory";
        public const string FlashHistoryKey = "FlashHistory";
        public const string DeviceHistoryKey = "DeviceHistory";

        public const string SysLogServerKey = "SysLogServer";
        public const string SysLogLevelKey = "SysLogLevel";

        public const string LogDirectoryKey = "LogDirectory";
        public const string LogFileNameKey = "LogFileName";
        public const string LogFileLevelKey = "LogFileLevel";
        public const string LogFileDateKey = "LogFileDate";
        public const string LogFilePurgeKey = "LogFilePurge";

        /// <summary>
        /// Unknown means the flavour has not been read yet; the setter and Init reset it to force a
        /// fresh read from the stored values.
        /// </summary>
        private EInstallFlavour _InstallFlavour = EInstallFlavour.Unknown;

        public CompanionServiceConfig()
        {
            Settings = new CompanionServiceSettings(this);
            Bindings = new CompanionServiceBindings(this);
        }

        public EInstallFlavour InstallFlavour
        {
            set
            {
                // Outside Windows only System is accepted; any other value throws before anything
                // is written.
                if ((SystemInfo.GetRuntimeSystem() != SystemInfo.RuntimeSystem.Windows) && (value != EInstallFlavour.System))
                    throw new Exception("This flavour is not supported out of Windows");

                switch (value)
                {
                    // Machine is zeroed first because the getter prefers any positive Machine
                    // value. The User value is written only when the read-back confirms Machine
                    // now holds 0; otherwise User is left unchanged.
                    case EInstallFlavour.User:
                        config.WriteInteger(ConfigBranch.Machine, InstallFlavourKey, 0);
                        if (0 == config.ReadInteger(ConfigBranch.Machine, InstallFlavourKey, 0))
                            config.WriteInteger(ConfigBranch.User, InstallFlavourKey, (int)value);
                        break;

                    // Only Machine is written. An old User value remains but is ignored, since a
                    // positive Machine value takes precedence.
                    case EInstallFlavour.Global:
                    case EInstallFlavour.System:
                        config.WriteInteger(ConfigBranch.Machine, InstallFlavourKey, (int)value);
                        break;

                    // Both branches get 0, which the getter maps to Portable. Unknown matches no
                    // case and writes nothing.
                    case EInstallFlavour.Portable:
                        config.WriteInteger(ConfigBranch.Machine, InstallFlavourKey, 0);
                        config.WriteInteger(ConfigBranch.User, InstallFlavourKey, 0);
                        break;
                }

                // The cache is reset even when nothing was written, so the next get reflects the
                // stored values rather than the value assigned.
                _InstallFlavour = EInstallFlavour.Unknown;
            }
            get
            {
                // Outside Windows the stored values are never consulted.
                if (SystemInfo.GetRuntimeSystem() != SystemInfo.RuntimeSystem.Windows)
                    return EInstallFlavour.System;

                if (_InstallFlavour != EInstallFlavour.Unknown)
                    return _InstallFlavour;

                int user_inst = config.ReadInteger(ConfigBranch.User, InstallFlavourKey, 0);
                int machine_inst = config.ReadInteger(ConfigBranch.Machine, InstallFlavourKey, 0);

                // Machine wins when positive, otherwise User when positive. For example, User=1
                // with Machine=2 gives Global, and User=1 with Machine=0 gives User. Both 0, or a
                // chosen value outside 1 to 3 such as 7, gives Portable.
                int my_int = 0;
                if (machine_inst > 0)
                    my_int = machine_inst;
                else if (user_inst > 0)
                    my_int = user_inst;

                switch (my_int)
                {
                    case 1: _InstallFlavour = EInstallFlavour.User; break;
                    case 2: _InstallFlavour = EInstallFlavour.Global; break;
                    case 3: _InstallFlavour = EInstallFlavour.System; break;
                    default: _InstallFlavour = EInstallFlavour.Portable; break;
                }

                return _InstallFlavour;
            }
        }

        /// <summary>
        /// Erases User, then Machine, and stops at the first failure, so a false result can leave
        /// User already erased.
        /// </summary>
        public bool EraseAll()
        {
            if (!config.EraseAll(ConfigBranch.User))
                return false;

            if (!config.EraseAll(ConfigBranch.Machine))
                return false;

            return true;
        }

        /// <summary>
        /// Clears the flavour key in both branches, moves the UniqueId from the other branch into
        /// the one the flavour uses, and records the flavour. A false return stops midway, leaving
        /// earlier steps done and the cache uncleared.
        /// </summary>
        public bool Init(EInstallFlavour flavour)
        {
            // First erase any trace of install type
            if (!config.Erase(ConfigBranch.Machine, InstallFlavourKey))
                return false;
            if (!config.Erase(ConfigBranch.User, InstallFlavourKey))
                return false;

            // Retrieve UID from where it was
            string uid = null;
            // Portable and Unknown match no case, so no flavour is written and no id moves; with
            // both flavour keys erased, the getter then yields Portable.
            switch (flavour)
            {
                case EInstallFlavour.User:
                    
                    // A User install takes the id from Machine, and a failure to erase it there
                    // aborts.
                    uid = config.ReadString(ConfigBranch.Machine, UniqueIdKey, null);
                    if (!config.Erase(ConfigBranch.Machine, UniqueIdKey))
                        return false;

                    if (!config.WriteInteger(ConfigBranch.User, InstallFlavourKey, (int)flavour))
                        return false;

                    break;

                case EInstallFlavour.Global:
                case EInstallFlavour.System:

                    // Global and System take the id from User; unlike the User case, the erase
                    // result here is ignored.
                    uid = config.ReadString(ConfigBranch.User, UniqueIdKey, null);
                    config.Erase(ConfigBranch.User, UniqueIdKey);

                    if (!config.WriteInteger(ConfigBranch.Machine, InstallFlavourKey, (int)flavour))
                        return false;

                    break;
            }
            // When the source branch had no id, nothing is written and any id already in the
            // target branch stays; otherwise the moved id overwrites it.
            if (!string.IsNullOrEmpty(uid))
            {
                switch (flavour)
                {
                    case EInstallFlavour.User:
                        if (!config.WriteString(ConfigBranch.User, UniqueIdKey, uid))
                            return false;
                        break;

                    case EInstallFlavour.Global:
                    case EInstallFlavour.System:
                        if (!config.WriteString(ConfigBranch.Machine, UniqueIdKey, uid))
                            return false;
                        break;
                }
            }

            // Clear cache
            _InstallFlavour = EInstallFlavour.Unknown;

            return true;
        }

        public string UniqueId
        {
            get
            {
                // Reads through GetBranch, so the branch follows the current flavour. A missing or
                // empty id is replaced by a new uppercase GUID in the hyphenated 36-character form
                // and stored, so later reads from the same branch return it.
                string uid = ReadString(UniqueIdKey, null);
                if (string.IsNullOrEmpty(uid))
                {
                    uid = System.Guid.NewGuid().ToString().ToUpper();
                    WriteString(UniqueIdKey, uid);
                }
                return uid;
            }
        }

        public byte[] PrivateKey
        {
            get
            {
                byte[] _key;
                // Three outcomes. A stored hex string of 32 bytes is returned. One that parses to
                // any other length yields null and is left in place. When TryHexToBytes fails, 32
                // PRNG bytes are generated, stored as 64 hex characters and returned.
                if (BinConvert.TryHexToBytes(ReadString(PrivateKeyKey, null), out _key))
                {
                    if (_key.Length == 32)
                        return _key;
                }
                else
                {
                    _key = PRNG.Generate(32);
                    WriteString(PrivateKeyKey, BinConvert.ToHex(_key));
                    return _key;
                }

                return null;
            }
        }

        public byte[] PublicKey
        {
            get
            {
                // Derived from PrivateKey on every call, so reading it may generate and store a
                // private key; null when the stored private key has the wrong length.
                byte[] _key = this.PrivateKey;
                if (_key == null)
                    return null;

                return CompanionServiceCrypto.GetPublicKeyFromPrivateKey(_key);
            }
        }

        /// <summary>
        /// Get the branch (User or Machine) for reading/writing the settings.
        /// </summary>
        internal ConfigBranch GetCurrentBranch()
        {
            // GlobalOnly overrides the flavour. Otherwise User maps to User, Global and System map
            // to Machine, and Portable or anything else falls through to User. Outside Windows the
            // flavour always reads as System, hence Machine.
            if (baseReadConfigMode == ReadConfigMode.GlobalOnly)
                return ConfigBranch.Machine;

            switch (InstallFlavour)
            {
                case (EInstallFlavour.User):
                    return ConfigBranch.User;

                case (EInstallFlavour.Global):
                case (EInstallFlavour.System):
                    return ConfigBranch.Machine;
            }
            return ConfigBranch.User;
        }

        /// <summary>The branch of one setting: the log settings (SysLog*, Log*) follow logReadConfigMode</summary>
        private ConfigBranch GetBranch(string Name)
        {
            // Contains is case-sensitive and matches SysLogServer, SysLogLevel, the Log* keys and
            // any other name containing "Log". In Auto mode those keys follow the flavour like the
            // rest.
            if (Name.Contains("Log") && (logReadConfigMode == ReadConfigMode.GlobalOnly))
                return ConfigBranch.Machine;

            return GetCurrentBranch();
        }

        public string ServiceDirectory
        {
            get
            {
                // Reads Machine first and falls back to User, bypassing GetBranch and the flavour;
                // null when neither branch has a non-empty value.
                string dir = config.ReadString(ConfigBranch.Machine, ServiceDirectoryKey, null);
                if (string.IsNullOrEmpty(dir))
                    dir = config.ReadString(ConfigBranch.User, ServiceDirectoryKey, null);

                return dir;
            }
        }

        public string ApplicationDirectory
        {
            get
            {
                // Same Machine-then-User lookup as ServiceDirectory.
                string dir = config.ReadString(ConfigBranch.Machine, ApplicationDirectoryKey, null);
                if (string.IsNullOrEmpty(dir))
                    dir = config.ReadString(ConfigBranch.User, ApplicationDirectoryKey, null);

                return dir;
            }
        }

        public bool RestApiEnabled
        {
            set
            {
                WriteBoolean(RestApiEnabledKey, value);
            }
            get
            {
                // The REST API is on unless false is stored, while RestApiOpen defaults to off.
                return ReadBoolean(RestApiEnabledKey, true);
            }
        }

        public bool RestApiOpen
        {
            set
            {
                WriteBoolean(RestApiOpenKey, value);
            }
            get
            {
                return ReadBoolean(RestApiOpenKey, false);
            }
        }

        public int RestPort
        {
            set
            {
                WriteInteger(RestApiPortKey, value);
            }
            get
            {
                int port = ReadInteger(RestApiPortKey, CompanionServiceConfig.DefaultRestPort);

                // A stored 0 means the default, so 0 is never returned; an unset key also gives
                // 3998.
                if (port == 0)
                    port = DefaultRestPort;

                return port;
            }
        }

        public bool RestApiSecure
        {
            get
            {
                // Always false; no stored key backs it.
                return false;
            }
        }

        public bool WebSocketEnabled
        {
            set
            {
                WriteBoolean(WebSocketEnabledKey, value);
            }
            get
            {
                return ReadBoolean(WebSocketEnabledKey, true);
            }
        }

        public bool WebSocketOpen
        {
            set
            {
                WriteBoolean(WebSocketOpenKey, value);
            }
            get
            {
                return ReadBoolean(WebSocketOpenKey, false);
            }
        }

        public int WebSocketPort
        {
            set
            {
                WriteInteger(WebSocketPortKey, value);
            }
            get
            {
                int port = ReadInteger(WebSocketPortKey, DefaultWebSocketPort);

                // As with RestPort, a stored 0 falls back to 3997.
                if (port == 0)
                    port = DefaultWebSocketPort;

                return port;
            }
        }

        public bool WebSocketSecure
        {
            get
            {
                return false;
            }
        }

        public string ServerUrl
        {
            set
            {
                WriteString(ServerUrlKey, value);
            }
            get
            {
                return ReadString(ServerUrlKey, DefaultServerUrl);
            }
        }

        public string ParameterizedServerUrl
        {
            get
            {
                string ret = this.ServerUrl;
                ret += "?service-host=127.0.0.1";
                if (this.RestApiEnabled)
                    ret += "&service-api-port=" + this.RestPort.ToString();
                if (this.WebSocketEnabled)
                    ret += "&service-ws-port=" + this.WebSocketPort.ToString();
                // Reading UniqueId here can create and store an id if none exists.
                ret += "&service-id=" + this.UniqueId;
                return ret;
            }
        }

        private string GetDefaultDataDirectory()
        {
            string top_level = null;

            // Global and System use the machine-wide application data folder, and the other
            // flavours use the per-user local one. On runtimes other than Windows, macOS and
            // Linux, top_level stays null and the temp path is used.
            switch (SystemInfo.GetRuntimeSystem())
            {
                case SystemInfo.RuntimeSystem.Windows:
                case SystemInfo.RuntimeSystem.MacOSX:
                case SystemInfo.RuntimeSystem.Linux:

                    switch (this.InstallFlavour)
                    {
                        case EInstallFlavour.Global:
                        case EInstallFlavour.System:
                            top_level = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                            break;

                        case EInstallFlavour.User:
                            top_level = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            break;

                        case EInstallFlavour.Portable:
                        default:
                            top_level = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            break;
                    }
                    break;
            }

            if (!string.IsNullOrEmpty(top_level))
            {
                // An unwritable folder falls back to the temp path; the temp path itself is not
                // checked.
                if (!FileUtils.CheckDirectoryPermissions(top_level, FileSystemRights.WriteData | FileSystemRights.AppendData))
                {
                    Logger.Trace("Default top-level directory for data is {0} and is not writable", top_level);
                    top_level = Path.GetTempPath();
                    Logger.Trace("Setting actual top-level directory for data to {0}", top_level);
                }
            }
            else
            {
                top_level = Path.GetTempPath();
                Logger.Trace("Top-level directory for data set to {0}", top_level);
            }

            // The result is <top-level>/<VendorName>/<ProductName>/Data, for example
            // C:\ProgramData\<VendorName>\<ProductName>\Data for a top-level of C:\ProgramData.
            return Path.Combine(top_level, VendorName, ProductName, "Data");
        }

        public string DataDirectory
        {
            set
            {
                // The value is stored before creation is attempted and creation errors are
                // swallowed, so a path that cannot be created is still saved.
                this.WriteString(DataDirectoryKey, value);
                if (!string.IsNullOrEmpty(value))
                {
                    try
                    {
                        Directory.CreateDirectory(value);
                    }
                    catch { }
                }
            }
            get
            {
                // The default is computed on every read, including its permission check and trace
                // logging, even when a stored value is returned. The directory is created on each
                // read with errors ignored, so the returned path may not exist.
                string datadir = this.ReadString(DataDirectoryKey, GetDefaultDataDirectory());

                if (!string.IsNullOrEmpty(datadir))
                {
                    try
                    {
                        Directory.CreateDirectory(datadir);
                    }
                    catch { }
                }

                return datadir;
            }
        }

        public bool SaveConfigHistory
        {
            set
            {
                this.WriteBoolean(ConfigHistoryKey, value);
            }
            // For now we always save config history
            get
            {
                return true;
            }
        }

        public string ConfigHistoryDirectory
        {
            get
            {
                // Creates the config subfolder of DataDirectory on each read, ignoring errors.
                string dir = Path.Combine(this.DataDirectory, "config");
                if (!string.IsNullOrEmpty(dir))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                    }
                    catch { }
                }

                return dir;
            }
        }

        /// <summary>
        /// The CSV paths are only combined, not created as files, though reading DataDirectory
        /// creates their parent folder.
        /// </summary>
        public string ConfigHistoryCSVFile
        {
            get
            {
                return Path.Combine(this.DataDirectory, "config.csv");
            }
        }


        public bool SaveFlashHistory
        {
            set
            {
                this.WriteBoolean(FlashHistoryKey, value);
            }
            get
            {
                // Flash history is saved unless false is stored; device history below defaults the
                // same way.
                return this.ReadBoolean(FlashHistoryKey, true);
            }
        }

        public string FlashHistoryCSVFile
        {
            get
            {
                return Path.Combine(this.DataDirectory, "flash.csv");
            }
        }

        public bool SaveDeviceHistory
        {
            set
            {
                this.WriteBoolean(DeviceHistoryKey, value);
            }
            get
            {
                return this.ReadBoolean(DeviceHistoryKey, true);
            }
        }

        public string DeviceHistoryCSVFile
        {
            get
            {
                return Path.Combine(this.DataDirectory, "device.csv");
            }
        }

        public string SysLogServer
        {
            set
            {
                this.WriteString(SysLogServerKey, value);
            }
            get
            {
                // No default server: null when unset.
                return this.ReadString(SysLogServerKey, null);
            }
        }

        public int SysLogLevel
        {
            set
            {
                this.WriteInteger(SysLogLevelKey, value);
            }
            get
            {
                // Defaults to the ERROR level.
                return this.ReadInteger(SysLogLevelKey, (int) Logger.Level.ERROR);
            }
        }

        private string GetDefaultLogDirectory()
        {
            string top_level = null;

            // When the AppUtils check returns true, fixed log folders are tried first: the first
            // existing one among E:, D: and C:, in that order, is returned without any write
            // check.
            if (AppUtils.IsVeldaNixPrivate())
            {
                if (Directory.Exists("E:\\Logs\\Companion"))
                    return "E:\\Logs\\Companion";
                if (Directory.Exists("D:\\Logs\\Companion"))
                    return "D:\\Logs\\Companion";
                if (Directory.Exists("C:\\Logs\\Companion"))
                    return "C:\\Logs\\Companion";
            }

            // Only Windows sets a top-level folder here. Elsewhere the temp path is used, unlike
            // the data directory, which also covers macOS and Linux.
            switch (SystemInfo.GetRuntimeSystem())
            {
                case SystemInfo.RuntimeSystem.Windows:

                    switch (this.InstallFlavour)
                    {
                        case EInstallFlavour.Global:
                        case EInstallFlavour.System:
                            top_level = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                            break;

                        case EInstallFlavour.User:
                            top_level = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                            break;

                        case EInstallFlavour.Portable:
                        default:
                            // Portable installs log under the expanded %TEMP% folder, not local
                            // application data.
                            top_level = Environment.ExpandEnvironmentVariables("%TEMP%");
                            break;
                    }
                    break;
            }

            if (!string.IsNullOrEmpty(top_level))
            {
                if (!FileUtils.CheckDirectoryPermissions(top_level, FileSystemRights.WriteData | FileSystemRights.AppendData))
                {
                    Logger.Trace("Default top-level directory for logs is {0} and is not writable", top_level);
                    top_level = Path.GetTempPath();
                    Logger.Trace("Setting actual top-level directory for logs to {0}", top_level);
                }
            }
            else
            {
                top_level = Path.GetTempPath();
                Logger.Trace("Top-level directory for logs set to {0}", top_level);
            }

            // Result is <top-level>/<VendorName>/<ProductName>/Logs, the same layout as the data
            // directory with Logs as the last part.
            return Path.Combine(top_level, VendorName, ProductName, "Logs");
        }

        public string LogDirectory
        {
            set
            {
                this.WriteString(LogDirectoryKey, value);
                if (!string.IsNullOrEmpty(value))
                {
                    try
                    {
                        Directory.CreateDirectory(value);
                    }
                    catch { }
                }
            }
            get
            {
                // Unlike DataDirectory, the getter does not create the directory; only the setter
                // tries, ignoring errors. The default is still computed on each read.
                return this.ReadString(LogDirectoryKey, GetDefaultLogDirectory());
            }
        }

        public string LogFileName
        {
            set
            {
                this.WriteString(LogFileNameKey, value);
            }
            get
            {
                return this.ReadString(LogFileNameKey, "CompanionService.log");
            }
        }

        public int LogFileLevel
        {
            set
            {
                this.WriteInteger(LogFileLevelKey, value);
            }
            get
            {
                // WARNING by default, or INFO when the same AppUtils check used for the log folder
                // returns true; a stored value overrides both.
                int defaul_level = (int)Logger.Level.WARNING;
                if (AppUtils.IsVeldaNixPrivate())
                {
                    defaul_level = (int)Logger.Level.INFO;
                }

                return this.ReadInteger(LogFileLevelKey, defaul_level);
            }
        }

        public bool LogFileDate
        {
            set
            {
                this.WriteBoolean(LogFileDateKey, value);
            }
            get
            {
                return this.ReadBoolean(LogFileDateKey, true);
            }
        }
 
        public int LogFilePurge
        {
            set
            {
                this.WriteInteger(LogFilePurgeKey, value);
            }
            get
            {
                // Defaults to 4 when unset.
                return this.ReadInteger(LogFilePurgeKey, 4);
            }
        }

        public bool IsValid()
        {
            // At least one server must be enabled, and the two ports must differ. The ports are
            // compared even when one server is disabled, so REST alone with both ports at 3998 is
            // invalid, while the defaults 3998 and 3997 pass.
            if (!this.RestApiEnabled && !this.WebSocketEnabled)
                return false;

            if (this.RestPort == this.WebSocketPort)
                return false;

            return true;
        }
        /// <summary>
        /// Every typed property goes through these helpers, so a key's branch is chosen at call
        /// time from its name, the read modes and the current flavour. Direct config calls
        /// elsewhere in the class name their branch explicitly.
        /// </summary>
        internal bool WriteString(string Name, string Value)
        {
            return config.WriteString(GetBranch(Name), Name, Value);
        }

        internal string ReadString(string Name, string DefaultValue)
        {
            return config.ReadString(GetBranch(Name), Name, DefaultValue);
        }

        internal bool WriteInteger(string Name, int Value)
        {
            return config.WriteInteger(GetBranch(Name), Name, Value);
        }

        internal int ReadInteger(string Name, int DefaultValue)
        {
            return config.ReadInteger(GetBranch(Name), Name, DefaultValue);
        }

        internal bool WriteBoolean(string Name, bool Value)
        {
            return config.WriteBoolean(GetBranch(Name), Name, Value);
        }

        internal bool ReadBoolean(string Name, bool DefaultValue)
        {
            return config.ReadBoolean(GetBranch(Name), Name, DefaultValue);
        }
    }
}
