/*
 * Declares the license exception type and a set of static helpers. The helpers report the file
 * version and MD5 of the assembly that holds LicenseData, derive an encoded public key from a
 * private key, and convert the two-byte version format to and from "major.minor" text. They also
 * wrap a buffer with a passphrase-derived AES key into a "$"-separated text form, which Unarmor
 * parses back.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Diagnostics;

namespace VeldaNix.Licenses
{
    public class LicenseException : Exception
    {
        public LicenseException( string message ) : base(message) {}
    }

    public static class LicenseTool
    {
        public static string GetVersionOfLibrary()
        {
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetAssembly(typeof(LicenseData)).Location);
            return fileVersionInfo.FileVersion;
        }
        
        public static string GetMD5OfLibrary()
        {
            string source = Assembly.GetAssembly( typeof( LicenseData ) ).Location;
            byte[] hash;

            using ( var md5 = MD5.Create() )
            using ( var stream = File.OpenRead( source ) )
                hash = md5.ComputeHash( stream );

            // The result is a brace list; two bytes 0x0A and 0xFF give "{ 0x0A, 0xFF }". Each byte
            // has a leading space, and a comma precedes every byte except the first.
            string result = "{";
            for ( int i = 0; i < hash.Length; i++ )
            {
                if (i > 0)
                    result += ",";
                result += string.Format(" 0x{0:X02}", hash[i]);
            }
             result += " }";

            return result;
        }

        public static byte[] PrivateToPublicKey( byte[] privateKey )
        {
            return LicenseCrypto.Encode(LicenseCrypto.ExtractPublicKey(LicenseCrypto.ImportPrivateKey(privateKey)));
        }

        public static string VersionToString( ushort version )
        {
            // The high byte is the major number and the low byte is the minor number, printed as
            // two digits: 261 (0x0105) gives "1.05".
            return string.Format( "{0}.{1:D02}", version / 256, version % 256 );
        }

        /// <summary>
        /// Parts above 99 are clamped to 99, an empty major part counts as 0, and tokens after the
        /// second are ignored. Non-numeric parts make Int32.Parse throw.
        /// </summary>
        public static ushort VersionFromString( string version )
        {
            string[] tokens = version.Split('.');
            ushort ver = 0;

            if ( tokens.Length > 0 )
            {
                if ( tokens[0].Length == 0)
                {
                    tokens[0] = "0";
                }

                int hiVersion = Int32.Parse( tokens[0] );
                if ( hiVersion > 99)
                {
                    hiVersion = 99;
                }

                ver |= (ushort)(hiVersion << 8);
            }

            if ( tokens.Length > 1 )
            {
                // Padding does not change the parsed number, so "1.5" and "1.05" both give 0x0105.
                // An empty minor part becomes "00", so "2." gives 0x0200.
                while( tokens[1].Length < 2 )
                {
                    tokens[1] = "0" + tokens[1];                    
                }

                int loVersion = Int32.Parse( tokens[1] );
                if (loVersion > 99)
                {
                    loVersion = 99;
                }

                ver |= (ushort)loVersion;
            }

            return ver;
        }

        public class KeyEntry
        {
            public byte Version;
            public byte[] PublicKey;
        }

        public static string GetKcv( string passphrase )
        {
            // This is the same check value that Armor writes as its second field, so a passphrase
            // can be matched against an armored string.
            return LicenseUtils.ToHex(LicenseCrypto.GetAesKcv(LicenseCrypto.PassphraseToAesKey(passphrase), 3));
        }

        public static string Armor( string passphrase, byte[] buffer )
        {
            byte[] aesKey = LicenseCrypto.PassphraseToAesKey(passphrase);
            string aesKcv = LicenseUtils.ToHex(LicenseCrypto.GetAesKcv(aesKey, 3));
            string s = LicenseUtils.ToHex(LicenseUtils.Armor(aesKey, buffer));
            // The output has the shape "$KCV$first8$rest", with an empty leading field, so that
            // splitting on '$' gives exactly four tokens. If the hex is shorter than 8 characters,
            // Substring throws.
            return "" + "$" + aesKcv + "$" + s.Substring(0, 8) + "$" + s.Substring(8);
        }

        public static byte[] Unarmor( string passphrase, string buffer )
        {
            string[] tokens = buffer.Split('$');
            // Wrong shapes return null instead of throwing; token 0 is not checked.
            if (tokens.Length != 4)
            {
                return null;
            }

            byte[] aesKey = LicenseCrypto.PassphraseToAesKey(passphrase);
            string aesKcv = LicenseUtils.ToHex(LicenseCrypto.GetAesKcv(aesKey, 3));
            // The comparison ignores case, and a wrong passphrase yields null.
            if (aesKcv.ToUpper() != tokens[1].ToUpper())
            {
                return null;
            }

            // The two hex fields that Armor split apart are rejoined before decoding.
            byte[] armored = LicenseUtils.FromHex(tokens[2] + tokens[3]);
            return LicenseUtils.Unarmor(aesKey, armored);
        }
    }
}
