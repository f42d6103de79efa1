/*
 * Derives key material with HKDF over HMAC-SHA-256. Derive first runs Extract, which turns the
 * salt and input key material into a 32-byte pseudorandom key. Expand then stretches that key with
 * the info bytes to the requested length. Both steps go through HMAC_SHA_256.Calc, which builds a
 * fresh BouncyCastle HMac on every call, so calls share no state.
 */
using System;

using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct
{
    /// <summary>
    /// HMAC-based Key Derivation Function (HKDF), RFC5869
    /// </summary>
    public static class HKDF
    {
		// ----------------------------------------------------------
		#region Step 1: Extract

		/// <summary>
		/// Step 1: Extract, using HMAC-SHA-256
		/// </summary>
		private static byte[] Extract(byte[] salt, byte[] inputKeyMaterial)
		{
			// The salt is the HMAC key and the input key material is the message, so a null for
			// either makes Calc throw ArgumentNullException.
			return HMAC_SHA_256.Calc(salt, inputKeyMaterial);
		}

		#endregion // Step 1: Extract

		// ----------------------------------------------------------
		#region Step 2: Expand

		/// <summary>
		/// Step 2: Expand, using HMAC-SHA-256
		/// </summary>
		private static byte[] Expand(byte[] prk, byte[] info, int outputLength)
		{
			if (prk == null)
				throw new ArgumentNullException(nameof(prk));
			if (info == null)
				throw new ArgumentNullException(nameof(info));

			// T starts empty, so the first block hashes only info plus the counter byte 1; each
			// later block prefixes the previous block.
			byte[] T = new byte[0];
			byte[] outputKeyMaterial = new byte[outputLength];
			int remaining = outputLength;
			int pos = 1;

			while (remaining > 0)
			{
				byte[] message = new byte[T.Length + info.Length + 1];

				Array.Copy(T, 0, message, 0, T.Length);
				Array.Copy(info, 0, message, T.Length, info.Length);
				message[message.Length - 1] = (byte) pos;
				T = HMAC_SHA_256.Calc(prk, message);

				// Example: with outputLength 40, block 1 fills offsets 0 to 31 and leaves 8 bytes.
				// The first 8 bytes of block 2 then go at offset 32, remaining drops to -24 and
				// the loop ends. With outputLength 0 the loop never runs and an empty array is
				// returned.
				Array.Copy(T, 0, outputKeyMaterial, outputLength - remaining, Math.Min(T.Length, remaining));

				remaining -= T.Length;
				pos++;
			}

			return outputKeyMaterial;
		}

		#endregion // Step 2: Expand

		// ----------------------------------------------------------
		#region Public methods

		public static byte[] Derive(byte[] salt, byte[] inputKeyMaterial, byte[] info, int outputLength)
		{
			byte[] prk = Extract(salt, inputKeyMaterial);

			return Expand(prk, info, outputLength);
		}

		#endregion // Public methods
	}

	public static class HMAC_SHA_256
	{
		/// <summary>
		/// Calculates the HMAC signature of a message using a key
		/// </summary>
		/// <param name="key">The key</param>
		/// <param name="message">The message</param>
		/// <returns>A 32-byte array containing the signature</returns>
		public static byte[] Calc(byte[] key, byte[] message)
		{
			if (key == null)
				throw new ArgumentNullException(nameof(key));
			if (message == null)
				throw new ArgumentNullException(nameof(message));

			HMac HMacSha256 = new HMac(new Sha256Digest());
			HMacSha256.Init(new KeyParameter(key));
			byte[] signature = new byte[HMacSha256.GetMacSize()];

			HMacSha256.BlockUpdate(message, 0, message.Length);
			HMacSha256.DoFinal(signature, 0);

			return signature;
		}
	}
}
