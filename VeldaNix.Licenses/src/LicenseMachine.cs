using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Runtime.InteropServices;

namespace VeldaNix.Licenses
{
    /// <summary>
    /// The License Machine system - base for node-locked licenses
    /// (not monitored or dongle-locked)
    /// </summary>
    public static class LicenseMachine
    {
        public const int IdLength = 8;

        /// <summary>
        /// Reads the machine ID and encodes it to Base32
        /// </summary>
        /// <returns></returns>
        public static string ReadIdAsString()
        {
            return LicenseUtils.Base32Encode(ReadId(), false);
        }

        /// <summary>
        /// Reads the machine ID
        /// </summary>
        /// <returns></returns>
        public static byte[] ReadId()
        {
            System.Security.Cryptography.MD5CryptoServiceProvider _myMD5CryptoServiceProvider = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] _all = _myMD5CryptoServiceProvider.ComputeHash(ReadSystemUUID());

            byte[] _out = new byte[IdLength];

            for (int i = 0; i < IdLength; i++)
                _out[i] = _all[i];

            return _out;
        }

        /// <summary>
        /// Retrieve the System UUID, which we use as base for the Machine ID
        /// </summary>
        /// <returns></returns>
        public static byte[] ReadSystemUUID()
        {
            string _sys_uuid = ReadSystemUUIDAsString();

            try
            {
                Guid _guid = new Guid(_sys_uuid);
                return _guid.ToByteArray();
            }
            catch
            {
                throw new Exception("System UUID is invalid");
            }
        }

        private static string ReadWindowsSystemUUIDAsString()
        {
            List<string> _uuid_list = new List<string>();

            try
            {
                string hostname = "localhost";
                ManagementScope scope = new ManagementScope($"\\\\{hostname}\\root\\CIMV2", null);
                scope.Connect();
                ObjectQuery query = new ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                var searcher = new ManagementObjectSearcher(scope, query);
                var instances = searcher.Get();

                // for some mainboards there's multiple UUID... We need to sort the list alphabetically
                foreach (ManagementObject instance in instances)
                {
                    string _uuid = instance["UUID"].ToString();
                    _uuid_list.Add(_uuid);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception {e.Message} Trace {e.StackTrace}");
                throw new Exception("No access to System UUID");
            }

            _uuid_list.Sort();

            // Return the first UUID in the alphabetical ordered list
            if (_uuid_list.Count > 0)
                return _uuid_list[0];
            else
                throw new Exception("No System UUID");
        }

        private static string ReadLinuxSystemUUIDAsString()
        {
            string filename = "/sys/class/dmi/id/product_uuid";

            if (!File.Exists(filename))
                throw new Exception($"File {filename} does not exist");

            return File.ReadAllText(filename).Trim();
        }

        /// <summary>
        /// Retrieve the System UUID, which we use as base for the Machine ID
        /// </summary>
        /// <returns></returns>
        public static string ReadSystemUUIDAsString()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return ReadWindowsSystemUUIDAsString();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return ReadLinuxSystemUUIDAsString();
            }
            else
                throw new Exception("Unsupported runtime platform");
        }
    }
}
