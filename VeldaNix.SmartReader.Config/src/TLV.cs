/*
 * Defines the one-byte tags of the card records and a TLV type that encodes and decodes them in
 * BER-TLV form: a single tag byte, a length in short or long form, then the value. Serialize and
 * Deserialize are inverses for one record. Append and the TLV-array constructors nest records by
 * storing their serialized bytes as the parent's value. DeserializeList and the SerializeList
 * overloads handle records laid end to end in one buffer. A null Value and an empty one both
 * encode as a zero length, and decoding a zero length leaves Value null.
 */
using System;
using System.Collections.Generic;


namespace VeldaNix.SmartReader.Config
{
	/// <summary>
	/// List of BER-TLV tags used by the implementation of a SmartReader standalone card
	/// </summary>
	public enum TAG : byte
	{
		/// <summary>
		/// Empty record
		/// </summary>
		Empty = 0x00,

		/// <summary>
		/// Card identifier
		/// </summary>
		CardId = 0x01,

		/// <summary>
		/// Brand identifier
		/// </summary>
		BrandId = 0x10,

		/// <summary>
		/// Key-set identifier
		/// </summary>
		KeyId = 0x11,

		/// <summary>
		/// Vendor and product identifiers
		/// </summary>
		VendorIdProductId = 0x12,

		/// <summary>
		/// Operating mode
		/// </summary>
		OperatingMode = 0x13,

		/// <summary>
		/// Serial number
		/// </summary>
		SerialNumber = 0x14,

		/// <summary>
		/// Last index of a card's public tag
		/// </summary>
		LastPublicTag = 0x1F,

		/// <summary>
		/// List of commands
		/// </summary>
		CommandList = 0x20,

		/// <summary>
		/// List of configuration entries
		/// </summary>
		ConfigurationList = 0x40,

		/// <summary>
		/// Configuration group 1
		/// </summary>
		ConfigurationGroup1 = 0x41,

		/// <summary>
		/// Configuration group 2
		/// </summary>
		ConfigurationGroup2 = 0x42,

		/// <summary>
		/// Configuration group 3
		/// </summary>
		ConfigurationGroup3 = 0x43,

		/// <summary>
		/// List of SAM entries
		/// </summary>
		SamEntryList = 0x50,

		SignatureEcc128 = 0x71,

		SignatureEcc256 = 0x72,
	}

	/// <summary>
	/// Provides utility functions to handle BER-TLV data
	/// </summary>
	public class TLV
	{
		/// <summary>
		/// Tag of the TLV
		/// </summary>
		public TAG Tag;

		/// <summary>
		/// Value of the TLV
		/// </summary>
		public byte[] Value;

		/// <summary>
		/// Length of the TLV (Value.Length)
		/// </summary>
		public int Length
		{
			get
			{
				if (Value != null) return Value.Length; else return 0;
			}
		}

		/// <summary>
		/// Serialize the TLV into a byte array
		/// </summary>
		/// <returns>The serialization of the TLV</returns>
		public byte[] Serialize()
		{
			// The total size is the tag byte, one length byte and the value, plus extra length
			// bytes for the long form. Values up to 0x7F fit the single byte; larger ones add one
			// to four bytes. For a 200-byte value, 200 > 0x7F gives l = 2 + 200 + 1 = 203.
			int vl = Length;
			int l = 2 + vl;

			if (vl > 0xFFFFFF)
				l += 4;
			else if (vl > 0xFFFF)
				l += 3;
			else if (vl > 0xFF)
				l += 2;
			else if (vl > 0x7F)
				l += 1;

			byte[] ret = new byte[l];

			// The tag is written as one byte, so only single-byte tags are produced.
			ret[0] = (byte)Tag;
			if (vl > 0xFFFFFF)
			{
				ret[1] = 0x84;
				ret[2] = (byte)((vl >> 24) & 0xFF);
				ret[3] = (byte)((vl >> 16) & 0xFF);
				ret[4] = (byte)((vl >> 8) & 0xFF);
				ret[5] = (byte)((vl >> 0) & 0xFF);
				Array.Copy(Value, 0, ret, 6, vl);
			}
			else if (vl > 0xFFFF)
			{
				ret[1] = 0x83;
				ret[2] = (byte)((vl >> 16) & 0xFF);
				ret[3] = (byte)((vl >> 8) & 0xFF);
				ret[4] = (byte)((vl >> 0) & 0xFF);
				Array.Copy(Value, 0, ret, 5, vl);
			}
			else if (vl > 0xFF)
			{
				ret[1] = 0x82;
				ret[2] = (byte)((vl >> 8) & 0xFF);
				ret[3] = (byte)((vl >> 0) & 0xFF);
				Array.Copy(Value, 0, ret, 4, vl);
			}
			else if (vl > 0x7F)
			{
				// The first length byte, 0x81 to 0x84, tells how many big-endian length bytes
				// follow. A length of 200 is written as 81 C8 with the value starting at offset 3,
				// while 0x1234 bytes would be 82 12 34 with the value at offset 4.
				ret[1] = 0x81;
				ret[2] = (byte)((vl >> 0) & 0xFF);
				Array.Copy(Value, 0, ret, 3, vl);
			}
			else if (vl > 0)
			{
				// Lengths from 1 to 0x7F are written directly in the second byte (short form).
				ret[1] = (byte)(vl & 0xFF);
				Array.Copy(Value, 0, ret, 2, vl);
			}
			else
			{
				// A null or empty value still yields two bytes: the tag, then 00.
				ret[1] = 0x00;
			}

			return ret;
		}

		/// <summary>
		/// Append some data to the Value
		/// </summary>
		/// <param name="Bytes">The data</param>
		public void Append(byte[] Bytes)
		{
			// Builds a new array of old plus new length and replaces Value with it. The copies use
			// Length before Value is replaced, so the old bytes land first. A null argument leaves
			// the content unchanged, but Value becomes a fresh copy, or an empty array when Value
			// was null.
			int length = Length;
			if (Bytes != null)
				length += Bytes.Length;

			byte[] n = new byte[length];

			if (Value != null)
				Array.Copy(Value, 0, n, 0, Length);

			if (Bytes != null)
				Array.Copy(Bytes, 0, n, Length, Bytes.Length);

			Value = n;
		}

		/// <summary>
		/// Append a TLV at the end of the Value of this TLV
		/// </summary>
		/// <param name="tlv">The TLV to append</param>
		public void Append(TLV tlv)
		{
			// Nests the child: its full tag-length-value bytes become part of this value. A parent
			// given 10 01 AA this way holds those three bytes in its Value.
			Append(tlv.Serialize());
		}

		/// <summary>
		/// Used only by Deserialize, which fills Tag and Value itself.
		/// </summary>
		private TLV()
		{
		}

		/// <summary>
		/// Creates a new TLV with a specific tag
		/// </summary>
		/// <param name="Tag">The tag</param>
		public TLV(byte Tag)
		{
			this.Tag = (TAG)Tag;
		}

		/// <summary>
		/// Creates a new TLV with a specific tag
		/// </summary>
		/// <param name="Tag">The tag</param>
		public TLV(TAG Tag)
		{
			this.Tag = Tag;
		}

		/// <summary>
		/// Creates a new TLV with a specific tag and a value
		/// </summary>
		/// <param name="Tag">The tag</param>
		/// <param name="Value">The value</param>
		public TLV(byte Tag, byte[] Value)
		{
			this.Tag = (TAG)Tag;
			this.Value = Value;
		}

		/// <summary>
		/// Creates a new TLV with a specific tag and a value
		/// </summary>
		/// <param name="Tag">The tag</param>
		/// <param name="Value">The value</param>
		public TLV(TAG Tag, byte[] Value)
		{
			this.Tag = Tag;
			this.Value = Value;
		}

		/// <summary>
		/// Creates a new TLV with a specific tag and a TLV as value
		/// </summary>
		/// <param name="Tag">The tag</param>
		/// <param name="Value">The value</param>
		public TLV(byte Tag, TLV Value)
		{
			this.Tag = (TAG)Tag;
			this.Value = Value.Serialize();
		}

		/// <summary>
		/// Creates a new TLV with a specific tag and a TLV as value
		/// </summary>
		/// <param name="Tag">The tag</param>
		/// <param name="Value">The value</param>
		public TLV(TAG Tag, TLV Value)
		{
			this.Tag = Tag;
			this.Value = Value.Serialize();
		}

		/// <summary>
		/// Creates a new TLV with a specific tag and a list of TLV as value
		/// </summary>
		/// <param name="Tag">The tag</param>
		/// <param name="Value">The list of TLV</param>
		public TLV(byte Tag, TLV[] Value)
		{
			this.Tag = (TAG)Tag;
			// Each child is serialized and appended in array order; an empty array leaves Value
			// null.
			foreach (TLV t in Value)
				this.Append(t);
		}

		/// <summary>
		/// Creates a new TLV with a specific tag and a list of TLV as value
		/// </summary>
		/// <param name="Tag">The tag</param>
		/// <param name="Value">The list of TLV</param>
		public TLV(TAG Tag, TLV[] Value)
		{
			this.Tag = Tag;
			foreach (TLV t in Value)
				this.Append(t);
		}
		/// <summary>
		/// Deserialize a byte array as a TLV ; optionally returns the bytes array that remains at the end of the buffer
		/// </summary>
		/// <param name="buffer">The buffer to parse</param>
		/// <param name="remaining">Contains the bytes that follow the TLV, or null if the buffer contains only the TLV</param>
		/// <returns>A TLV structure</returns>
		public static TLV Deserialize(byte[] buffer, out byte[] remaining)
		{
			remaining = null;
			if (buffer == null)
				throw new ArgumentNullException();

			if (buffer.Length < 2)
				throw new ArgumentException("TLV:Buffer is too short");

			TLV ret = new TLV();

			ret.Tag = (TAG)buffer[0];

			// A second byte below 0x80 is the length itself. The values 0x81 to 0x84 give the
			// count of length bytes that follow, and 0x80 or anything above 0x84 is rejected.
			int len = buffer[1];
			int offset = 2;

			if (len >= 0x80)
			{
				switch (len)
				{
					case 0x81:
						// Each long form checks that its length bytes are present before reading
						// them, so a buffer cut inside the header raises FormatException instead
						// of an index error.
						if (buffer.Length < 3)
							throw new FormatException("TLV:Buffer is malformed");
						len = buffer[2];
						offset = 3;
						break;
					case 0x82:
						if (buffer.Length < 4)
							throw new FormatException("TLV:Buffer is malformed");
						len = buffer[2];
						len <<= 8;
						len |= buffer[3];
						offset = 4;
						break;
					case 0x83:
						if (buffer.Length < 5)
							throw new FormatException("TLV:Buffer is malformed");
						len = buffer[2];
						len <<= 8;
						len |= buffer[3];
						len <<= 8;
						len |= buffer[4];
						offset = 5;
						break;
					case 0x84:
						if (buffer.Length < 6)
							throw new FormatException("TLV:Buffer is malformed");
						len = buffer[2];
						len <<= 8;
						len |= buffer[3];
						len <<= 8;
						len |= buffer[4];
						len <<= 8;
						len |= buffer[5];
						offset = 6;
						break;
					default:
						throw new FormatException("TLV:1st length byte is invalid");
				}
			}

			// The value must fit in the bytes left after the header; any extra bytes are returned
			// as remaining. For 10 02 AA BB 11 00, the record is tag 0x10 with value AA BB, offset
			// ends at 4, and remaining is 11 00.
			if (buffer.Length < len + offset)
				throw new ArgumentException("TLV:Buffer must have been truncated");

			// A zero length leaves Value null, matching how Serialize treats null.
			if (len > 0)
			{
				ret.Value = new byte[len];
				Array.Copy(buffer, offset, ret.Value, 0, len);
				offset += len;
			}

			// remaining stays null when the record ends exactly at the buffer end, which is the
			// signal DeserializeList uses to stop.
			if (buffer.Length > offset)
			{
				remaining = new byte[buffer.Length - offset];
				Array.Copy(buffer, offset, remaining, 0, buffer.Length - offset);
			}

			return ret;
		}

		/// <summary>
		/// Deserialize a byte array as a TLV
		/// </summary>
		/// <param name="buffer">The buffer to parse</param>
		/// <returns>A TLV structure</returns>
		public static TLV Deserialize(byte[] buffer)
		{
			byte[] remaining;

			return Deserialize(buffer, out remaining);
		}

		/// <summary>
		/// Deserialize a byte array as a list of TLV
		/// </summary>
		/// <param name="buffer">The buffer to parse</param>
		/// <returns>A list of TLV</returns>
		public static List<TLV> DeserializeList(byte[] buffer)
		{
			List<TLV> ret = new List<TLV>();

			while (true)
			{
				// Try to deserialize the buffer
				byte[] remaining;
				// Records are read one after another: each call consumes one TLV and hands the
				// rest to the next. A buffer that is empty, or that ends with fewer than two
				// bytes, makes Deserialize throw. The whole list call then fails instead of
				// returning the records read so far.
				TLV read = TLV.Deserialize(buffer, out remaining);
				if (read == null) break;

				// Append the Record to the result
				ret.Add(read);

				// Continue until the buffer could be properly decoded
				if (remaining == null) break;
				buffer = remaining;
			}

			return ret;
		}

		/// <summary>
		/// Serialize a list of TLVs (given as a regular typed List) in a single byte array
		/// </summary>
		/// <param name="tlvList">The list of TLVs</param>
		/// <returns>The full serialization of the list of TLVs</returns>
		public static byte[] SerializeList(List<TLV> tlvList)
		{
			// Records are joined in list order, and the buffer is reallocated for each one; an
			// empty list gives an empty array.
			byte[] buffer = new byte[0];

			foreach (TLV tlv in tlvList)
			{
				byte[] b = tlv.Serialize();
				byte[] n = new byte[buffer.Length + b.Length];
				Array.Copy(buffer, 0, n, 0, buffer.Length);
				Array.Copy(b, 0, n, buffer.Length, b.Length);
				buffer = n;
			}

			return buffer;
		}

		/// <summary>
		/// Serialize a list of TLVs (given as a SortedDictionary) in a single byte array
		/// </summary>
		/// <param name="tlvList">The list of TLVs</param>
		/// <returns>The full serialization of the list of TLVs</returns>
		public static byte[] SerializeList(SortedDictionary<TAG, byte[]> tlvList)
		{
			byte[] buffer = new byte[0];

			// SortedDictionary enumerates by ascending tag value, so records come out in tag order
			// whatever order they were added in, and each tag appears at most once.
			foreach (KeyValuePair<TAG, byte[]> pair in tlvList)
			{
				byte[] b = (new TLV(pair.Key, pair.Value)).Serialize();
				byte[] n = new byte[buffer.Length + b.Length];
				Array.Copy(buffer, 0, n, 0, buffer.Length);
				Array.Copy(b, 0, n, buffer.Length, b.Length);
				buffer = n;
			}

			return buffer;
		}
	}
}
