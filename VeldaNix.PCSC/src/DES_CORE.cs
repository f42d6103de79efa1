/*
 * Single 8-byte block DES (DES_CORE, 8-byte key) and two-key triple DES (TDES_CORE, 16-byte key) in
 * ECB; the length of the key picks the algorithm. Weak keys, such as the all-zero transport keys
 * of cards, are accepted.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace VeldaNix.PCSC
{
	public class DES_CORE
	{
		private readonly byte[] key;

		public DES_CORE(byte[] key)
		{
			this.key = key;
		}

		private void Process(bool encrypt, ref byte[] block)
		{
			IBlockCipher engine = (key.Length == 8) ? new DesEngine() : new DesEdeEngine();
			engine.Init(encrypt, new KeyParameter(key));
			byte[] result = new byte[8];
			engine.ProcessBlock(block, 0, result, 0);
			block = result;
		}

		public void Encrypt(ref byte[] block)
		{
			Process(true, ref block);
		}

		public void Decrypt(ref byte[] block)
		{
			Process(false, ref block);
		}
	}

	public class TDES_CORE : DES_CORE
	{
		public TDES_CORE(byte[] key) : base(key)
		{
		}
	}
}
