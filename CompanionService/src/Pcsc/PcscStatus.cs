/*
 * Reports whether the PC/SC service answers, checked once at construction by opening and then
 * releasing a system-scope context.
 */
using System;
using Newtonsoft.Json;

using VeldaNix.LibCs;
using VeldaNix.PCSC;

using CompanionService.Common;

namespace CompanionService.Pcsc
{
    public class PcscStatus : JsonableObject
    {
        public bool ServiceAvailable;

        public PcscStatus()
        {
            ServiceAvailable = IsServiceAvailable();   
        }

        private static bool IsServiceAvailable()
        {
            IntPtr hContext;

            uint status = SCARD.EstablishContext(SCARD.SCARD_SCOPE_SYSTEM, IntPtr.Zero, IntPtr.Zero, out hContext);
            // On any status other than success no context handle exists, so it returns without
            // releasing one.
            if (status != SCARD.S_SUCCESS) return false;

            SCARD.ReleaseContext(hContext);
            return true;
        }
    }
}
