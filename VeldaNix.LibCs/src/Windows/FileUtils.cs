using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace VeldaNix.LibCs.Windows
{
    public static class FileUtils
    {
        /// <summary>
        /// Does the current user have these rights on the directory? On Windows the directory's ACL is read;
        /// elsewhere the rights are tried (a probe file is created and deleted for the write rights).
        /// </summary>
        public static bool CheckDirectoryPermissions(string path, FileSystemRights rights)
        {
            if (!Directory.Exists(path))
                return false;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    return CheckAccessRules(path, rights);
                if ((rights & FileSystemRights.ListDirectory) != 0)
                    Directory.GetFileSystemEntries(path);
                if ((rights & (FileSystemRights.WriteData | FileSystemRights.AppendData)) != 0)
                {
                    string probe = Path.Combine(path, Guid.NewGuid().ToString("N") + ".tmp");
                    File.WriteAllBytes(probe, new byte[0]);
                    File.Delete(probe);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Debug("No access to {0} ({1})", path, e.Message);
                return false;
            }
        }

        private static bool CheckAccessRules(string path, FileSystemRights rights)
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            FileSystemRights allowed = 0, denied = 0;
            foreach (FileSystemAccessRule rule in Directory.GetAccessControl(path).GetAccessRules(true, true, typeof(SecurityIdentifier)))
            {
                if (!rule.IdentityReference.Equals(identity.User) && !identity.Groups.Contains(rule.IdentityReference))
                    continue;
                if (rule.AccessControlType == AccessControlType.Deny)
                    denied |= rule.FileSystemRights;
                else
                    allowed |= rule.FileSystemRights;
            }
            return ((allowed & rights) == rights) && ((denied & rights) == 0);
        }

        public static bool IsReadable(string fileName)
        {
            try
            {
                using (File.OpenRead(fileName))
                    return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
