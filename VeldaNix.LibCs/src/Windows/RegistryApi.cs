using System.Security.AccessControl;
using System.Security.Principal;

namespace VeldaNix.LibCs.Windows
{
    public static class RegistryApi
    {
        /// <summary>A registry security that gives everyone full control of the key and of its subkeys.</summary>
        public static RegistrySecurity FreeRegistrySecurityAccessRule()
        {
            RegistrySecurity security = new RegistrySecurity();
            security.AddAccessRule(new RegistryAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), RegistryRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            return security;
        }
    }
}
