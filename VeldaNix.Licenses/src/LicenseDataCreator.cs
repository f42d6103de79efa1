/*
 * Builds the fields of a license on top of LicenseData and then signs the result. Each Set method
 * stores a value and ORs its presence flag into Bitmap. Each Clear method ANDs Bitmap with a mask
 * of every other flag, so the stored value stays in place and only the flag drops. Usage limit
 * data is checked against the per-type length from LicenseData.LengthOfUsageDataType: fixed-length
 * types take byte forms, and types whose length is zero take string forms. Sign serializes the
 * current state, so every field must be set before it is called.
 */
using System;
using System.Collections.Generic;

using Org.BouncyCastle.Crypto.Parameters;

namespace VeldaNix.Licenses
{
    public class LicenseDataCreator : LicenseData
    {
        public void SetSoftwareId( ushort SoftwareId )
        {
            this.SoftwareId = SoftwareId;
        }

        public void SetVersionMin( ushort VersionMin )
        {
            this.wVersionMin = VersionMin;
            this.Bitmap |= BitmapFlags.HasVersionMin;
        }

        /// <summary>
        /// Only the HasVersionMin bit is removed; wVersionMin keeps its last value.
        /// </summary>
        public void ClearVersionMin()
        {
            // The mask lists every flag except HasVersionMin, so any Bitmap bit not named here is
            // also cleared.
            this.Bitmap &= (BitmapFlags.HasVersionMax
                            |BitmapFlags.HasStartDate
                            |BitmapFlags.HasEndDate
                            |BitmapFlags.HasFeatures
                            |BitmapFlags.HasTimeLimit
                            |BitmapFlags.HasUsageLimit
                            |BitmapFlags.IsEvaluation);
        }

        public void SetVersionMax( ushort VersionMax )
        {
            this.wVersionMax = VersionMax;
            this.Bitmap |= BitmapFlags.HasVersionMax;
        }

        public void ClearVersionMax()
        {
            this.Bitmap &= (BitmapFlags.HasVersionMin
                            |BitmapFlags.HasStartDate
                            |BitmapFlags.HasEndDate
                            |BitmapFlags.HasFeatures
                            |BitmapFlags.HasTimeLimit
                            |BitmapFlags.HasUsageLimit
                            |BitmapFlags.IsEvaluation);
        }

        public void SetStartDate( DateTime StartDate )
        {
            this.wStartDate = DateToWord(StartDate);
            this.Bitmap |= BitmapFlags.HasStartDate;
        }

        public void ClearStartDate()
        {
            this.Bitmap &= (BitmapFlags.HasVersionMin
                            |BitmapFlags.HasVersionMax
                            |BitmapFlags.HasEndDate
                            |BitmapFlags.HasFeatures
                            |BitmapFlags.HasTimeLimit
                            |BitmapFlags.HasUsageLimit
                            |BitmapFlags.IsEvaluation);
        }

        public void SetEndDate( DateTime EndDate )
        {
            this.wEndDate = DateToWord(EndDate);
            this.Bitmap |= BitmapFlags.HasEndDate;
        }

        public void ClearEndDate()
        {
            this.Bitmap &= (BitmapFlags.HasVersionMin
                            |BitmapFlags.HasVersionMax
                            |BitmapFlags.HasStartDate
                            |BitmapFlags.HasFeatures
                            |BitmapFlags.HasTimeLimit
                            |BitmapFlags.HasUsageLimit
                            |BitmapFlags.IsEvaluation);
        }

        public void SetTimeLimit( byte TimeLimit )
        {
            this.TimeLimit = TimeLimit;
            this.Bitmap |= BitmapFlags.HasTimeLimit;
        }

        public void ClearTimeLimit()
        {
            this.Bitmap &= (BitmapFlags.HasVersionMin
                            |BitmapFlags.HasVersionMax
                            |BitmapFlags.HasStartDate
                            |BitmapFlags.HasEndDate
                            |BitmapFlags.HasFeatures
                            |BitmapFlags.HasUsageLimit
                            |BitmapFlags.IsEvaluation);
        }

        public void SetFeatures( byte Features )
        {
            this.Features = Features;
            this.Bitmap |= BitmapFlags.HasFeatures;
        }

        public void ClearFeatures()
        {
            this.Bitmap &= (BitmapFlags.HasVersionMin
                            |BitmapFlags.HasVersionMax
                            |BitmapFlags.HasStartDate
                            |BitmapFlags.HasEndDate
                            |BitmapFlags.HasTimeLimit
                            |BitmapFlags.HasUsageLimit
                            |BitmapFlags.IsEvaluation);
        }
        
        /// <summary>
        /// Evaluation has no value of its own; the IsEvaluation flag alone carries it.
        /// </summary>
        public void SetEvaluation()
        {
            this.Bitmap |= BitmapFlags.IsEvaluation;
        }
        
        public void ClearEvaluation()
        {
            this.Bitmap &= (BitmapFlags.HasVersionMin
                            |BitmapFlags.HasVersionMax
                            |BitmapFlags.HasStartDate
                            |BitmapFlags.HasEndDate
                            |BitmapFlags.HasFeatures
                            |BitmapFlags.HasTimeLimit
                            |BitmapFlags.HasUsageLimit);
        }
        
        /// <summary>
        /// Call this before any SetUsageLimitData overload, because each overload reads
        /// UsageLimitType to pick the entry length. The data setters themselves set no flag.
        /// </summary>
        public void SetUsageLimitType( UsageLimitTypeE UsageLimitType )
        {
            this.UsageLimitType = UsageLimitType;
            this.Bitmap |= BitmapFlags.HasUsageLimit;
        }

        public void SetUsageLimitData(byte[] UsageLimitData)
        {
            // A length of zero marks a type whose data is text.
            int usageDataLength = LicenseData.LengthOfUsageDataType(this.UsageLimitType);

            if (usageDataLength == 0)
            {
                throw new LicenseException(string.Format("Data must be a string, not a byte[]"));
            }

            // An empty array fails here, because 0 is less than any nonzero entry length.
            if (UsageLimitData.Length < usageDataLength)
            {
                throw new LicenseException(string.Format("Data.Length must be {0}", usageDataLength));
            }

            // For example, with a length of 6, inputs of 6 or 12 bytes pass, while 7 or 13 bytes
            // fail.
            if (UsageLimitData.Length % usageDataLength != 0)
            {
                throw new LicenseException(string.Format("Data.Length must be a multiple of {0}", usageDataLength));
            }

            // The caller's array reference is kept, so later changes the caller makes to it show
            // up here.
            this.UsageLimitData = UsageLimitData;
        }

        public void SetUsageLimitData(string UsageLimitData)
        {
            int usageDataLength = LicenseData.LengthOfUsageDataType(this.UsageLimitType);

            if (usageDataLength != 0)
            {
                throw new LicenseException(string.Format("Data must be a byte[], not a string"));
            }

            // The text is converted by LicenseUtils.ToBytes after the type check passes.
            this.UsageLimitData = LicenseUtils.ToBytes(UsageLimitData);
        }

        public void SetUsageLimitData(List<byte[]> UsageLimitData)
        {
            int usageDataLength = LicenseData.LengthOfUsageDataType(this.UsageLimitType);

            if (usageDataLength == 0)
            {
                throw new LicenseException(string.Format("Data must be a List<string>, not a List<byte[]>"));
            }

            // Each entry gets a fixed slot. With 3 entries of 6 bytes, the buffer is 18 bytes and
            // the entries land at offsets 0, 6 and 12. An empty list gives an empty array.
            int requiredLength = usageDataLength * UsageLimitData.Count;
            this.UsageLimitData = new byte[requiredLength];

            int j = 0;
            foreach (byte[] UsageLimitUid in UsageLimitData)
            {
                // UsageLimitData has already been replaced at this point, so a throw here leaves
                // it holding only the entries copied so far.
                if (UsageLimitUid.Length != usageDataLength )
                {
                    throw new LicenseException(string.Format("All entries must be {0}B", usageDataLength));
                }

                Array.Copy(UsageLimitUid, 0, this.UsageLimitData, j, usageDataLength);
                j += usageDataLength;
            }
        }

        public void SetUsageLimitData(List<string> UsageLimitData)
        {
            int usageDataLength = LicenseData.LengthOfUsageDataType(this.UsageLimitType);

            if (usageDataLength != 0)
            {
                throw new LicenseException(string.Format("Data must be a List<byte[]>, not a List<string>"));
            }

            // Entries are joined with newlines and passed to the string overload, which checks the
            // type again.
            string UsageLimitDataList = string.Join("\n", UsageLimitData.ToArray());
            this.SetUsageLimitData(UsageLimitDataList);
        }

        /// <summary>
        /// Drops the data without touching HasUsageLimit; ClearUsageLimit does the reverse.
        /// </summary>
        public void ResetUsageLimitData()
        {
            this.UsageLimitData = null;
        }

        public void ClearUsageLimit()
        {
            this.Bitmap &= (BitmapFlags.HasVersionMin
                            |BitmapFlags.HasVersionMax
                            |BitmapFlags.HasStartDate
                            |BitmapFlags.HasEndDate
                            |BitmapFlags.HasFeatures
                            |BitmapFlags.HasTimeLimit
                            |BitmapFlags.IsEvaluation);
        }

        /// <summary>
        /// The buffer is serialized before SignatureHeader and SignatureBuffer are assigned in this
        /// call. The signature is then checked against the public key derived from the same private
        /// key. Both fields stay assigned even if the check throws.
        /// </summary>
        public void Sign( byte keyVersion, byte[] privateKey )
        {
            ECPrivateKeyParameters PrivateKey = LicenseCrypto.ImportPrivateKey(privateKey);
            byte[] buffer = this.Serialize();

            SignatureHeader = keyVersion;
            SignatureBuffer = LicenseCrypto.Sign(PrivateKey, buffer);

            /* sanity check : validate the signature against our private key */
            if (false == LicenseCrypto.Verify(LicenseCrypto.ExtractPublicKey(PrivateKey), buffer, SignatureBuffer))
            {
                throw new LicenseException("Failed to sign the license");
            }
        }

        /// <summary>
        /// Same as the overload above, but the signature is verified against the supplied public
        /// key. The call therefore throws when that public key does not pair with the private key.
        /// </summary>
        public void Sign( byte keyVersion, byte[] privateKey, byte[] publicKey )
        {
            ECPrivateKeyParameters PrivateKey = LicenseCrypto.ImportPrivateKey(privateKey);
            byte[] buffer = this.Serialize();

            SignatureHeader = keyVersion;
            SignatureBuffer = LicenseCrypto.Sign(PrivateKey, buffer);

            /* sanity check : validate the signature against the given public key */
            if (false == LicenseCrypto.Verify(LicenseCrypto.ImportPublicKey(publicKey, true), buffer, SignatureBuffer))
            {
                throw new LicenseException("Failed to sign the license");
            }
        }

    }
}
