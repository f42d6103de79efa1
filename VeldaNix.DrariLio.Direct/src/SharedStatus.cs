using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

using VeldaNix.LibCs;
using VeldaNix.LibCs.Windows;

namespace VeldaNix.DrariLio.Direct
{
	public class SharedStatus
	{
		public static Logger logger = new Logger(typeof(SharedStatus).FullName);

		static SharedStatus()
		{
			AppDomain.CurrentDomain.ProcessExit += new EventHandler(SharedStatus_Destructor);
		}

		private static void SharedStatus_Destructor(object sender, EventArgs e)
		{
			logger.debug("(static destructor)");
		}

		public const String MutexName = @"Global\DrariLioDirectStatus";
		public const String RegistryKeyName = @"SOFTWARE\VeldaNix\DrariLioDirect\Runtime";

		private static Mutex mutexHandle;
		private static bool creator;
		private static bool owner;

		private static bool global;
		private RegistryCfgFile cfgFile;
		private bool writable;

		public static void Prepare()
		{
			logger.debug("(prepare)");

			try
			{
				OpenRegistryKey(true, true);
				OpenRegistryKey(false, true);
			}
			catch
			{ }
		}

		private static RegistryKey OpenRegistryKey(RegistryKey baseKey, String subkeyName, bool open_writable, bool create_volatile, out bool just_created)
		{
			RegistryKey subKey = null;

			just_created = false;

			if (open_writable)
			{
				try
				{
					subKey = baseKey.OpenSubKey(subkeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
				}
				catch
				{ }

				if (subKey == null)
				{
					try
					{
						subKey = baseKey.CreateSubKey(subkeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, create_volatile ? RegistryOptions.Volatile : RegistryOptions.None, RegistryApi.FreeRegistrySecurityAccessRule());
						if (subKey != null)
							just_created = true;
					}
					catch
					{ }
				}
			}
			else
			{
				try
				{
					subKey = baseKey.OpenSubKey(subkeyName);
				}
				catch
				{ }
			}
			return subKey;
		}

		private static RegistryKey OpenRegistryKey(bool HKLM, bool writable)
		{
			try
			{
				RegistryKey baseKey;
				if (HKLM)
					baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
				else
					baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

				if (baseKey == null)
					return null;

				RegistryKey softwareKey;
				RegistryKey parentKey;

				bool justCreated;

				softwareKey = OpenRegistryKey(baseKey, Path.GetDirectoryName(RegistryKeyName), writable, false, out justCreated);
				if (softwareKey == null)
				{
					baseKey.Close();
					return null;
				}
				if (writable && justCreated)
					softwareKey.SetValue("CreatedBy", AppInfo.ExecutableName);

				parentKey = OpenRegistryKey(softwareKey, Path.GetFileName(RegistryKeyName), writable, true, out justCreated);
				if (parentKey == null)
				{
					baseKey.Close();
					softwareKey.Close();
					return null;
				}
				if (writable && justCreated)
					parentKey.SetValue("CreatedBy", AppInfo.ExecutableName);

				baseKey.Close();
				softwareKey.Close();

				return parentKey;
			}
			catch
			{ }

			return null;
		}

		~SharedStatus()
		{
			logger.debug("(destructor)");
			Delete();
		}

		private SharedStatus(bool writable)
		{
			logger.debug("(creator, writable={0})", writable.ToString().ToLower());

			if (mutexHandle == null)
				CreateMutex();


			if (writable)
				AcquireMutex();

			logger.debug("Trying to access Runtime keys in registry");
			logger.debug("\tMutexCreator? {0}", creator);
			logger.debug("\tMutexOwner? {0}", owner);

			if (owner)
			{
				RegistryKey cfgFileHandle;

				cfgFileHandle = OpenRegistryKey(true, true);

				if (cfgFileHandle != null)
				{
					logger.debug("Runtime keys open under HKLM in write mode");
					cfgFile = RegistryCfgFile.OpenReadWrite(cfgFileHandle);
					global = true;
				}
				else
				{
					cfgFileHandle = OpenRegistryKey(false, true);

					if (cfgFileHandle != null)
					{
						logger.debug("Runtime keys open under HKCU in write mode");
						cfgFile = RegistryCfgFile.OpenReadWrite(cfgFileHandle);
						global = false;
					}
				}

				if (cfgFile == null)
				{
					logger.debug("Failed to access Runtime keys in write mode");
				}
			}
			else
			{
				RegistryKey cfgFileHandle;

				cfgFileHandle = OpenRegistryKey(true, false);

				if (cfgFileHandle != null)
				{
					logger.debug("Runtime keys open under HKLM in read-only mode");
					cfgFile = RegistryCfgFile.OpenReadOnly(cfgFileHandle);

					if (!cfgFile.ReadBoolean("Active", false))
					{
						logger.warning("Runtime keys found under HKLM is not Active");
						cfgFile.Close();
						cfgFile = null;
					}
					else
					{
						global = true;
					}
				}
				else
				{
					cfgFileHandle = OpenRegistryKey(false, false);

					if (cfgFileHandle != null)
					{
						logger.debug("Runtime keys open under HKCU in read-only mode");
						cfgFile = RegistryCfgFile.OpenReadOnly(cfgFileHandle);

						if (!cfgFile.ReadBoolean("Active", false))
						{
							logger.warning("Runtime keys found under HKCU is not Active");
							cfgFile.Close();
							cfgFile = null;
						}
						else
						{
							global = false;
						}
					}
				}
			}

			if (cfgFile != null)
				logger.debug("\tRegistryGlobal? {0}", global);

			this.writable = writable && owner;
		}

		public void Delete()
		{
			if (owner)
			{
				logger.trace("Cleaning runtime registry data (HKLM)");
				try
				{
					RegistryKey cfgFileHandle = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(RegistryKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
					if (cfgFileHandle != null)
					{
						String[] names = cfgFileHandle.GetValueNames();
						if (names != null)
						{
							foreach (String name in names)
							{
								try
								{
									if (name != "CreatedBy")
										cfgFileHandle.DeleteValue(name, false);
								}
								catch
								{ }
							}
						}
					}
				}
				catch (Exception e)
				{
					logger.warning("Exception {0} while cleaning runtime registry data (HKLM)", e.Message);
				}

				logger.trace("Cleaning runtime registry data (HKCU)");
				try
				{
					RegistryKey cfgFileHandle = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64).OpenSubKey(RegistryKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryRights.FullControl);
					if (cfgFileHandle != null)
					{
						String[] names = cfgFileHandle.GetValueNames();
						if (names != null)
						{
							foreach (String name in names)
							{
								try
								{
									if (name != "CreatedBy")
										cfgFileHandle.DeleteValue(name, false);
								}
								catch
								{ }
							}
						}
					}
				}
				catch (Exception e)
				{
					logger.warning("Exception {0} while cleaning runtime registry data (HKCU)", e.Message);
				}
			}
		}

		public static SharedStatus CreateWriter()
		{
			SharedStatus sharedStatus = new SharedStatus(true);

			if (!owner)
				return null;

			if (sharedStatus.cfgFile == null)
				return null;

			sharedStatus.WriteProcessData();

			return sharedStatus;
		}

		public static SharedStatus CreateReader()
		{
			SharedStatus sharedStatus = new SharedStatus(false);

			if (sharedStatus.cfgFile == null)
				return null;

			if (!sharedStatus.cfgFile.ReadBoolean("Active", false))
			{
				sharedStatus.cfgFile.Close();
				return null;
			}

			return sharedStatus;
		}

		private void WriteProcessData()
		{
			if (!writable)
				throw new InvalidOperationException();

			Process currentProcess = Process.GetCurrentProcess();

			logger.debug("Running in ProcessId {0}", currentProcess.Id);

			cfgFile.WriteBoolean("Active", true);

			cfgFile.WriteUnsigned("ProcessId", (UInt32)currentProcess.Id);
			cfgFile.WriteString("ProcessName", currentProcess.ProcessName);
			cfgFile.WriteString("ExeName", currentProcess.MainModule.FileName);
			cfgFile.WriteString("StartTime", String.Format("{0:0000}-{1:00}-{2:00} {3:00}:{4:00}:{5:00}", currentProcess.StartTime.Year, currentProcess.StartTime.Month, currentProcess.StartTime.Day, currentProcess.StartTime.Hour, currentProcess.StartTime.Minute, currentProcess.StartTime.Second));
			cfgFile.WriteString("UserName", Environment.UserName);
			cfgFile.WriteString("UserDomain", Environment.UserDomainName);
			cfgFile.WriteString("CommandLine", Environment.CommandLine);
			cfgFile.WriteString("Directory", Environment.CurrentDirectory);

			cfgFile.WriteBoolean("Is64BitOperatingSystem", Environment.Is64BitOperatingSystem);
			cfgFile.WriteBoolean("Is64BitProcess", Environment.Is64BitProcess);
		}

		public int ProcessId
		{
			get { return cfgFile.ReadInteger("ProcessId", 0); }
		}

		public String ProcessBinary
		{
			get { return Path.GetFileName(cfgFile.ReadString("ExeName", "")); }
		}

		public String ProcessUser
		{
			get
			{
				String userName = ReadString("UserName");
				String userDomain = ReadString("UserDomain");

				if (Environment.MachineName == userDomain)
					return userName;

				return String.Format("{0}/{1}", userDomain, userName);
			}
		}

		public String RestUri
		{
			get { return ReadString("RestUri"); }
			set
			{
				if (!writable)
					throw new InvalidOperationException();

				WriteString("RestUri", value);
			}
		}


		public String WebSocketUri
		{
			get { return ReadString("WebSocketUri"); }
			set
			{
				if (!writable)
					throw new InvalidOperationException();

				WriteString("WebSocketUri", value);
			}
		}

		public String ReadString(String Name)
		{
			return cfgFile.ReadString(Name, "");
		}

		public int ReadInteger(String Name)
		{
			return cfgFile.ReadInteger(Name, 0);
		}

		public bool ReadBoolean(String Name)
		{
			return cfgFile.ReadBoolean(Name, false);
		}

		public void WriteString(String Name, String Value)
		{
			if (!writable)
				throw new InvalidOperationException();

			cfgFile.WriteString(Name, Value);
		}

		public void WriteInteger(String Name, int Value)
		{
			if (!writable)
				throw new InvalidOperationException();

			cfgFile.WriteInteger(Name, Value);
		}

		public void WriteBoolean(String Name, bool Value)
		{
			if (!writable)
				throw new InvalidOperationException();

			cfgFile.WriteBoolean(Name, Value);
		}

		// ----------
		// Internal
		// ----------
		private static void CreateMutex()
		{
			bool createdNew;

			mutexHandle = new Mutex(false, MutexName, out createdNew);

			if (mutexHandle == null)
			{
				logger.warning("Failed to create mutex {0}", MutexName);
				creator = false;
			}
			else
			{
				creator = createdNew;
				if (creator)
					logger.trace("Mutex {0} has been created", MutexName);
				else
					logger.trace("Mutex {0} was already existing", MutexName);
			}

			owner = false;
		}

		private static void AcquireMutex()
		{
			logger.debug("Acquire mutex");
			if (!owner)
			{
				try
				{
					// Try to acquire immediately
					owner = mutexHandle.WaitOne(1);
					if (owner)
					{
						logger.trace("Mutex {0} taken", MutexName);
					}
					else
					{
						logger.trace("Mutex {0} is already reserved", MutexName);

					}
				}
				catch (AbandonedMutexException)
				{
					owner = true;
					logger.trace("Mutex {0} taken (abandoned by earlier owner)", MutexName);
				}
				catch (Exception e)
				{
					logger.warning("Exception {0} in AcquireMutex({1})", e.Message, MutexName);
				}
			}
		}

		private static void ReleaseMutex()
		{
			logger.debug("Release mutex");

			try
			{
				if (owner && (mutexHandle != null))
					mutexHandle.ReleaseMutex();
			}
			catch (Exception e)
			{
				logger.warning("Exception {0} in ReleaseMutex({1})", e.Message, MutexName);
			}

			owner = false;
		}

		public static void UpdateStatus(bool KeepMutexIfTaken, out bool AlreadyRunning)
		{
			if (mutexHandle == null)
				CreateMutex();

			if (creator)
			{
				// No earlier instance, since we created the shared mutex
				logger.trace("No earlier instance running (I've created the mutex)");
				AlreadyRunning = false;
				if (KeepMutexIfTaken)
					AcquireMutex();
			}
			else
			{
				// Check if earlier instance is running, by trying to acquire mutex
				AcquireMutex();

				if (owner)
				{
					// No earlier instance, since we could acquire the mutex
					if (!KeepMutexIfTaken)
						ReleaseMutex();
					logger.trace("No earlier instance running (I've taken the mutex)");
					AlreadyRunning = false;
				}
				else
				{
					// An earlier instance took the mutex
					logger.trace("An earlier instance is already running");
					AlreadyRunning = true;
				}
			}

			if ((!KeepMutexIfTaken) && (mutexHandle != null))
			{
				mutexHandle.Close();
				mutexHandle.Dispose();
				mutexHandle = null;
			}
		}

		public static bool AlreadyRunning()
		{
			bool alreadyRunning;

			UpdateStatus(false, out alreadyRunning);

			return alreadyRunning;
		}

		public static bool AllowedToRun()
		{
			bool alreadyRunning;

			UpdateStatus(true, out alreadyRunning);

			return !alreadyRunning;
		}

	}
}
