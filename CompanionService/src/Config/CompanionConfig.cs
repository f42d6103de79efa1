/*
 * Keeps the service's settings and per-device bindings in a storage backend chosen for the
 * platform. CompanionConfig picks that backend when it is constructed. The Bindings and Settings
 * classes hold no values of their own. Each call goes through their serviceConfig reference, which
 * supplies the current branch or the typed read and write helpers, and then reaches the backend.
 * The settings' public properties, together with Json.NET's ShouldSerialize methods, decide which
 * fields appear when a settings object is serialized.
 */
using System.ComponentModel;
using System.IO;
using System.Linq;

using Newtonsoft.Json;

using CompanionService.Common;

using VeldaNix.LibCs;

namespace CompanionService.Config
{
    public abstract class CompanionConfig
    {
        Logger logger;
        static int instance = 0;

        protected CompanionConfig()
        {
            // Each construction takes the next value of the static counter as its logger tag, so
            // the first instance is tagged "0", the next "1", and so on.
            logger = new Logger(this, (instance++).ToString());

            // The backend is chosen once per instance: the registry-backed ConfigWindows on
            // Windows, and the file-backed ConfigUnix on every other runtime system.
            if (SystemInfo.GetRuntimeSystem() == SystemInfo.RuntimeSystem.Windows)
                config = new ConfigWindows();
            else
                config = new ConfigUnix();
        }

        /// <summary>
        /// Backend used by the helper objects below, which reach it through their serviceConfig
        /// reference and pass the branch from GetCurrentBranch on every call.
        /// </summary>
        internal ConfigBase config;
    }

    /// <summary>
    /// Per-device values, kept as one section per DeviceId under the Bindings section of the
    /// current branch.
    /// </summary>
    public class CompanionServiceBindings : JsonableObject
    {
        public const string SectionName = "Bindings";

        CompanionServiceConfig serviceConfig;

        internal CompanionServiceBindings(CompanionServiceConfig serviceConfig)
        {
            this.serviceConfig = serviceConfig;

            // The parent section is created as soon as the object is built, so List and the
            // per-device calls find it in place; the boolean result is ignored.
            serviceConfig.config.CreateSection(serviceConfig.GetCurrentBranch(), SectionName);
        }

        /// <summary>
        /// Returns the names of the DeviceId sections under Bindings; both backends return an empty
        /// array when there are none or when the storage cannot be opened.
        /// </summary>
        public string[] List()
        {
            return serviceConfig.config.ListSections(serviceConfig.GetCurrentBranch(), SectionName);
        }

        /// <summary>
        /// Path.Combine joins with the platform separator. On Windows this gives Bindings\id, a
        /// nested registry key; on Unix it gives Bindings/id, the name prefix that ConfigUnix
        /// splits on.
        /// </summary>
        internal bool Create(string DeviceId)
        {
            return serviceConfig.config.CreateSection(serviceConfig.GetCurrentBranch(), Path.Combine(SectionName, DeviceId));
        }
        
        internal bool Erase(string DeviceId)
        {
            return serviceConfig.config.EraseSection(serviceConfig.GetCurrentBranch(), Path.Combine(SectionName, DeviceId));
        }

        internal bool WriteString(string DeviceId, string Name, string Value)
        {
            return serviceConfig.config.WriteString(serviceConfig.GetCurrentBranch(), Path.Combine(SectionName, DeviceId), Name, Value);
        }

        internal string ReadString(string DeviceId, string Name, string DefaultValue = null)
        {
            return serviceConfig.config.ReadString(serviceConfig.GetCurrentBranch(), Path.Combine(SectionName, DeviceId), Name, DefaultValue);
        }
    }

    /// <summary>
    /// Typed service settings with no caching: each getter reads the backend, each setter writes it
    /// at once, and the getter's default applies whenever the key is missing.
    /// </summary>
    public class CompanionServiceSettings : JsonableObject
    {
        CompanionServiceConfig serviceConfig;

        internal CompanionServiceSettings(CompanionServiceConfig serviceConfig)
        {
            this.serviceConfig = serviceConfig;
        }

        public enum EApiVersion
        {
            [Description("1.00")]
            v1_00 = 100,
            [Description("1.10")]
            v1_10 = 110,
            [Description("1.11")]
            v1_11 = 111,
            [Description("1.12")]
            v1_12 = 112,
            [Description("1.20")]
            v1_20 = 120,
        }

        const string ApiVersionKey = "MaxApiVersion";

        /// <summary>
        /// A stored number is snapped down to the nearest member at or below it. The values are
        /// walked in ascending order (100, 110, 111, 112, 120). For 115 no member matches, and 120
        /// is the first member above it, so the previous member, 112, gives v1_12. For 50, the
        /// first member, 100, is already above it, so previous still holds the minimum and the
        /// result is v1_00.
        /// </summary>
        public EApiVersion ApiVersion
        {
            get
            {
                int version = serviceConfig.ReadInteger(ApiVersionKey, -1);
                if (version >= 0)
                {
                    var versions = System.Enum.GetValues(typeof(EApiVersion)).Cast<int>();
                    int praticalMin = versions.Min();
                    int previous = praticalMin;
                    foreach (EApiVersion v in System.Enum.GetValues(typeof(EApiVersion)))
                    {
                        if (version == (int)v)
                            return v;

                        if (version < (int)v)
                            return (EApiVersion)previous;

                        previous = (int)v;
                    }
                }
                // A missing key (read as -1) or a stored value above every member falls through to
                // the highest member, v1_20.
                return (EApiVersion)System.Enum.GetValues(typeof(EApiVersion)).Cast<int>().Max();
            }
            set
            {
                serviceConfig.WriteInteger(ApiVersionKey, (int)value);
            }
        }

        const string UsbEnabledKey = "EnableUsb";

        public bool UsbEnabled
        {
            get { return serviceConfig.ReadBoolean(UsbEnabledKey, true); }
            set { serviceConfig.WriteBoolean(UsbEnabledKey, value); }
        }

        const string BleEnabledKey = "EnableBle";

        public bool BleEnabled
        {
            get { return serviceConfig.ReadBoolean(BleEnabledKey, false); }
            set { serviceConfig.WriteBoolean(BleEnabledKey, value); }
        }

        const string SerialEnabledKey = "EnableSerial";

        public bool SerialEnabled
        {
            get { return serviceConfig.ReadBoolean(SerialEnabledKey, true); }
            set { serviceConfig.WriteBoolean(SerialEnabledKey, value); }
        }

        const string NetworkEnabledKey = "EnableNetwork";

        public bool NetworkEnabled
        {
            get { return serviceConfig.ReadBoolean(NetworkEnabledKey, true); }
            set { serviceConfig.WriteBoolean(NetworkEnabledKey, value); }
        }

        const string PcscEnabledKey = "EnablePcsc";

        public bool PcscEnabled
        {
            get { return serviceConfig.ReadBoolean(PcscEnabledKey, true); }
            set { serviceConfig.WriteBoolean(PcscEnabledKey, value); }
        }

        const string VirtualEnabledKey = "EnableVirtual";

        public bool VirtualEnabled
        {
            get { return serviceConfig.ReadBoolean(VirtualEnabledKey, true); }
            set { serviceConfig.WriteBoolean(VirtualEnabledKey, value); }
        }

        const string KeyboardWedgeEnabledKey = "EnableKeyboardWedge";

        public bool KeyboardWedgeEnabled
        {
            get { return serviceConfig.ReadBoolean(KeyboardWedgeEnabledKey, false); }
            set { serviceConfig.WriteBoolean(KeyboardWedgeEnabledKey, value); }
        }

        const string KeyboardWedgePrefixKey = "KeyboardWedgePrefix";

        public string KeyboardWedgePrefix
        {
            get { return serviceConfig.ReadString(KeyboardWedgePrefixKey, "{TAB}"); }
            set { serviceConfig.WriteString(KeyboardWedgePrefixKey, value); }
        }

        /// <summary>
        /// Json.NET calls ShouldSerialize methods, so the wedge prefix, suffix, reader field and
        /// start flag are left out of the serialized settings while the keyboard wedge is disabled.
        /// </summary>
        public bool ShouldSerializeKeyboardWedgePrefix()
        {
            return KeyboardWedgeEnabled;
        }

        const string KeyboardWedgeSuffixKey = "KeyboardWedgeSuffix";

        public string KeyboardWedgeSuffix
        {
            get { return serviceConfig.ReadString(KeyboardWedgeSuffixKey, "{ENTER}"); }
            set { serviceConfig.WriteString(KeyboardWedgeSuffixKey, value); }
        }

        public bool ShouldSerializeKeyboardWedgeSuffix()
        {
            return KeyboardWedgeEnabled;
        }

        const string KeyboardWedgeReaderFieldKey = "KeyboardWedgeReaderField";

        public string KeyboardWedgeReaderField
        {
            get { return serviceConfig.ReadString(KeyboardWedgeReaderFieldKey, "TagId"); }
            set { serviceConfig.WriteString(KeyboardWedgeReaderFieldKey, value); }
        }

        public bool ShouldSerializeKeyboardWedgeReaderField()
        {
            return KeyboardWedgeEnabled;
        }

        const string KeyboardWedgeStartReadersKey = "KeyboardWedgeStartReaders";

        public bool KeyboardWedgeStartReaders
        {
            get { return serviceConfig.ReadBoolean(KeyboardWedgeStartReadersKey, false); }
            set { serviceConfig.WriteBoolean(KeyboardWedgeStartReadersKey, value); }
        }

        public bool ShouldSerializeKeyboardWedgeStartReaders()
        {
            return KeyboardWedgeEnabled;
        }

        const string OvercomeDevicesNotFactoryReadyKey = "OvercomeDevicesNotFactoryReady";
                
        public bool OvercomeDevicesNotFactoryReady
        {
            get { return serviceConfig.ReadBoolean(OvercomeDevicesNotFactoryReadyKey, true); }
            set { serviceConfig.WriteBoolean(OvercomeDevicesNotFactoryReadyKey, value); }
        }

        /// <summary>
        /// This flag is only serialized when it is true, which is also its default.
        /// </summary>
        public bool ShouldSerializeOvercomeDevicesNotFactoryReady()
        {
            return OvercomeDevicesNotFactoryReady;
        }
    }
}
