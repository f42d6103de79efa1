/*
 * Holds the user-facing error messages for license failures as internal constants, so different
 * code paths raise the same wording; for example, `Unarmor` throws `InvalidLicenseArmor` when the
 * checksum check fails.
 */
namespace VeldaNix.Licenses
{
    class LicenseStrings
    {
        internal const string InvalidLicenseSoftwareId  = "This license is not valid for this software";
        internal const string InvalidLicenseArmor       = "Invalid license armor";
        internal const string InvalidLicenseBlock       = "Invalid license block";
        internal const string InvalidLicenseString      = "Invalid license string";
        internal const string SignatureGenerationFailed = "Failed to sign the license";
        internal const string SignatureVersionError     = "This license is not supported by this software";
        internal const string SignatureVerificationFailed = "The license's signature is invalid";
    }
}
