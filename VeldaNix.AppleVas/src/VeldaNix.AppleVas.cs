/*
 * Lists the error codes that an Apple VAS operation can report.
 */
using VeldaNix.LibCs;
using VeldaNix.LibCs.Crypto;

namespace VeldaNix.AppleVas
{
	public enum AppleVasError
	{
		/// <summary>
		/// Success is the first member and has no explicit value, so it equals zero, which is also
		/// the default of an unset AppleVasError.
		/// </summary>
		Success,
		Communication,        
		LicenseMissing,
		LicenseNotAllowed,
		LicenseNotActive,
		WrongCommand,
		WrongResponseStatusWord,
		WrongResponseData,
		DataMissing,
		NoVasApplication,
		VasVersionConflict,
		VasDisabled,
		NoVasMerchant,
		NoVasMessage,
		WaitingForIntervention,
		WaitingForActivation,
		UnknownMerchantPublicKeyId,
		NoMobilePublicKey,
		KeyDerivationFailed,
		MessageDecipherFailed,
		WrongParameter,
	}
}
