using System;
using System.Reflection;
using System.Runtime.InteropServices;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct
{
	public static class Library
	{

		#region SelfTest

		public static bool SelfTest()
		{
			if (!DirectDevice.SealSelfTest())
				return false;

			if (!DirectDevice.FactorySelfTest())
				return false;

			return true;
		}

		#endregion

		#region AppInfo

		public static readonly AppModuleInfo ModuleInfo = new AppModuleInfo(Assembly.GetExecutingAssembly());
		public static readonly String[] VeldaNixVendorNames = new string[] { "VeldaNix" };
		public static readonly String[] VeldaNixAndCustomersVendorNames = new string[] { "VeldaNix", "ElriZo", "CalvaRa", "CalvaRa", "Belnotix" };
		public static readonly UInt16[] VeldaNixVendorIds = new UInt16[] { 0x1C34 };
		public static readonly UInt16[] VeldaNixAndCustomersVendorIds = new UInt16[] { 0x1C34 };

		public static readonly String SystemDescription = RuntimeInformation.OSDescription.ToString();
		public static readonly String SystemArchitecture = RuntimeInformation.OSArchitecture.ToString();
		public static readonly String RuntimeFramework = RuntimeInformation.FrameworkDescription.ToString();
		public static readonly String ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString();

		public static Boolean IsMacOS
		{
			get
			{
				return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
			}
		}

		public static Boolean IsLinux
		{
			get
			{
				return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
			}
		}

		public static Boolean IsWindows
		{
			get
			{
				return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
			}
		}

		public static String SystemName
		{
			get
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
					return "Windows";
				if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
					return "macOs";
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
					return "Linux";
				return "Unknown";
			}
		}

		public static Boolean Is64BitSystem
		{
			get
			{
				switch (RuntimeInformation.OSArchitecture)
				{
					case Architecture.X64:
					case Architecture.Arm64:
						return true;
					default:
						return false;
				}
			}
		}

		public static Boolean Is64BitProcess
		{
			get
			{
				switch (RuntimeInformation.ProcessArchitecture)
				{
					case Architecture.X64:
					case Architecture.Arm64:
						return true;
					default:
						return false;
				}
			}
		}

		public static Boolean IsIntelProcess
		{
			get
			{
				switch (RuntimeInformation.ProcessArchitecture)
				{
					case Architecture.X64:
					case Architecture.X86:
						return true;
					default:
						return false;
				}
			}
		}

		public static Boolean IsArmProcess
		{
			get
			{
				switch (RuntimeInformation.ProcessArchitecture)
				{
					case Architecture.Arm:
					case Architecture.Arm64:
						return true;
					default:
						return false;
				}
			}
		}

		#endregion
	}
}
