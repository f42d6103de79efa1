using System;

namespace VeldaNix.DrariLio.MasterCardV2
{
	/// <summary>
	/// A card technology behind MasterCardV2 (DesfireEV1CardInterface). The parent card gives the keys,
	/// the application id and the content, and collects what is read.
	/// </summary>
	internal abstract class CardInterface
	{
		internal MasterCardV2 parentCard;

		public byte[] UID { get; set; }

		public UInt32 TotalCapacity { get; set; }

		public abstract string GetDescription();
		public abstract bool IsEmpty(bool MustBe);
		public abstract bool IsFormatted(bool MustBe);
		public abstract bool IsFormattable();
		public abstract bool Format();
		public abstract bool IsWritable();
		public abstract bool Write();
		public abstract bool Read();
		public abstract bool IsErasable();
		public abstract bool Erase();
	}
}
