using System;
using System.Collections.Generic;
using System.Linq;

namespace VeldaNix.Licenses
{
	/// <summary>
	/// License data, header, signature
	/// Should not be instanciated manually, use the Deserialize methods instead
	/// </summary>
	public class LicenseData
	{
		/// <summary>
		/// The salt used for the request encryption, once deserialized
		/// </summary>
		private byte[] _DeserialiazedFromSalt;

		/// <summary>
		/// The signature, as an array of byte
		/// </summary>
		protected byte[] SignatureBuffer;

		/// <summary>
		/// The flags telling which fields are present
		/// </summary>
		protected BitmapFlags Bitmap;

		/// <summary>
		/// Lower limit on versions
		/// </summary>
		protected UInt16 wVersionMin;

		/// <summary>
		/// Upper limit on versions
		/// </summary>
		protected UInt16 wVersionMax;

		/// <summary>
		/// Start date
		/// </summary>
		protected UInt16 wStartDate;

		/// <summary>
		/// Flags used when serializing the data
		/// </summary>
		[FlagsAttribute]
		protected enum BitmapFlags : byte
		{
			HasVersionMin = 0x01,
			HasVersionMax = 0x02,
			HasStartDate = 0x04,
			HasEndDate = 0x08,
			HasFeatures = 0x10,
			HasTimeLimit = 0x20,
			HasUsageLimit = 0x40,
			IsEvaluation = 0x80,
		}
		/// <summary>
		/// Usage limit type
		/// </summary>
		public enum UsageLimitTypeE : byte
		{
			Empty = 0,
			// Device ID was computed using an algorithm tailored for the product
			// Device ID length is 4 (32 bit)
			Device4 = 1,
			// Device ID length is 6 (48 bit)
			Device6 = 2,
			// Device ID length is 8 (64 bit)
			Device8 = 3,
			// Device ID is the Machine ID
			Machine = 4,
			// Device ID is a user ID
			User = 5,
			// Length of the constants can vary
			Constant4 = 9,
			Constant6 = 10,
			Constant8 = 11,
			// Open License
			Open = 14
		}

		/// <summary>
		/// Version of the signature (that must be supported by the software), read in the header
		/// </summary>
		public byte SignatureHeader
		{
			get;
			protected set;
		}

		/// <summary>
		/// The target software ID
		/// </summary>
		public UInt16 SoftwareId
		{
			get;
			protected set;
		}

		/// <summary>
		/// Get a dictionary of the license's contents
		/// </summary>
		/// <returns>a dictionary</returns>
		public Dictionary<string, string> GetEntries()
		{
			Dictionary<string, string> cnt = new Dictionary<string, string>();

			cnt["SoftwareId"] = string.Format("{0:X04}", SoftwareId);
			cnt["Evaluation"] = IsEvaluation.ToString();
			if (HasVersionMin)
				cnt["VersionMin"] = string.Format("{0:X04}", wVersionMin);
			if (HasVersionMax)
				cnt["VersionMax"] = string.Format("{0:X04}", wVersionMax);
			if (HasStartDate)
				cnt["StartDate"] = WordToDate(wStartDate).ToString("yyyy-MM-dd");
			if (HasEndDate)
				cnt["EndDate"] = WordToDate(wEndDate).ToString("yyyy-MM-dd");
			if (HasFeatures)
				cnt["Features"] = string.Format("{0:X02}", Features);
			if (HasTimeLimit)
				cnt["TimeLimit"] = string.Format("{0}", TimeLimit);
			if (HasUsageLimit)
			{
				cnt["UsageLimitType"] = UsageLimitType.ToString();
				cnt["UsageLimitData"] = UsageLimitDataAsString;
			}

			return cnt;
		}

		/// <summary>
		/// Return a string representation of the data, e.g. to show into the UI
		/// </summary>
		/// <returns>a string</returns>
		public override string ToString()
		{
			Dictionary<string, string> cnt = GetEntries();

			string result = "";
			foreach (KeyValuePair<string, string> entry in cnt)
			{
				if (result != "")
					result += "\n";
				result += string.Format("{0}={1}", entry.Key, entry.Value);
			}

			return result;
		}

		/// <summary>
		/// Tests if the license is valid for the provided Software ID, throws if not
		/// </summary>
		/// <param name="SoftwareId">the Software ID to be tested against</param>
		public void VerifySoftwareId(UInt16 SoftwareId)
		{
			if (SoftwareId != this.SoftwareId)
				throw new LicenseException("This license is not valid for this software");
		}

		public bool TryVerifySoftwareId(UInt16 SoftwareId)
		{
			if (SoftwareId != this.SoftwareId)
				return false;
			return true;
		}

		// Bitmap
		/// <summary>
		/// The Evaluation flag, telling if the license is to be used in evaluation mode
		/// </summary>
		public bool IsEvaluation
		{
			get
			{
				return (Bitmap & BitmapFlags.IsEvaluation) != 0;
			}
		}

		/// <summary>
		/// Tells if there is a lower limit on Firmware versions this license may allow (or forbid) the use of
		/// </summary>
		public bool HasVersionMin
		{
			get
			{
				return (Bitmap & BitmapFlags.HasVersionMin) != 0;
			}
		}

		/// <summary>
		/// The lower limit on Firmware versions this license may allow (or forbid) the use of
		/// </summary>
		public UInt16 VersionMin
		{
			get
			{
				return wVersionMin;
			}
		}

		/// <summary>
		/// Tells if there is a upper limit on Firmware versions this license may allow (or forbid) the use of
		/// </summary>
		public bool HasVersionMax
		{
			get
			{
				return (Bitmap & BitmapFlags.HasVersionMax) != 0;
			}
		}

		/// <summary>
		/// The upper limit on Firmware versions this license may allow (or forbid) the use of
		/// </summary>
		public UInt16 VersionMax
		{
			get
			{
				return wVersionMax;
			}
		}

		/// <summary>
		/// Test if there is a starting date in the license
		/// </summary>
		public bool HasStartDate
		{
			get
			{
				return (Bitmap & BitmapFlags.HasStartDate) != 0;
			}
		}

		/// <summary>
		/// The starting date for this license; if not, the very first of the 21th century (2000-01-01) is returned
		/// </summary>
		public DateTime StartDate
		{
			get
			{
				if (!HasStartDate)
					return WordToDate(0);
				return WordToDate(wStartDate);
			}
		}

		/// <summary>
		/// Test if there is a ending date in the license
		/// </summary>
		public bool HasEndDate
		{
			get
			{
				return (Bitmap & BitmapFlags.HasEndDate) != 0;
			}
		}

		/// <summary>
		/// The ending date for this license; if not, 2127-01-01 is returned
		/// </summary>
		public DateTime EndDate
		{
			get
			{
				if (!HasEndDate)
					return WordToDate(0xFFFF);
				return WordToDate(wEndDate);
			}
		}

		/// <summary>
		/// Tests if there are unlocked features in this license
		/// </summary>
		public bool HasFeatures
		{
			get
			{
				return (Bitmap & BitmapFlags.HasFeatures) != 0;
			}
		}

		/// <summary>
		/// The unlocked features
		/// </summary>
		public byte Features
		{
			get;
			protected set;
		}

		/// <summary>
		/// Test if there is a time limit in the license (in minutes)
		/// </summary>
		public bool HasTimeLimit
		{
			get
			{
				return (Bitmap & BitmapFlags.HasTimeLimit) != 0;
			}
		}

		/// <summary>
		/// The time limit on the license, in minutes
		/// </summary>
		public byte TimeLimit
		{
			get;
			protected set;
		}

		/// <summary>
		/// Test if there is a usage limit in the license
		/// </summary>
		public bool HasUsageLimit
		{
			get
			{
				return (Bitmap & BitmapFlags.HasUsageLimit) != 0;
			}
		}

		/// <summary>
		/// The usage limit type, to be compared to the software's imposed type
		/// </summary>
		public UsageLimitTypeE UsageLimitType
		{
			get;
			protected set;
		}

		/// <summary>
		/// This function tell if the usage limit data is to be considered as an ASCII string
		/// </summary>
		public bool UsageLimitIsText
		{
			get
			{
				return (LengthOfUsageDataType(UsageLimitType) == 0);
			}
		}

		/// <summary>
		/// This function return the length of data as per the usage limit type
		/// </summary>
		public int UsageLimitDataTypeLength
		{
			get
			{
				return LengthOfUsageDataType(UsageLimitType);
			}
		}

		/// <summary>
		/// The lookup data, of a per limit data type length, or bytes of an ASCII string
		/// </summary>
		public byte[] UsageLimitData
		{
			get;
			protected set;
		}

		/// <summary>
		/// The usage limit data, as a string
		/// </summary>
		public string UsageLimitDataAsString
		{
			get
			{
				if (UsageLimitData == null)
					return "";

				if (UsageLimitIsText)
					return LicenseUtils.ToStr(UsageLimitData);
				else
					return LicenseUtils.ToHex(UsageLimitData);
			}
		}

		/// <summary>
		/// The usage limit data, as a string list
		/// </summary>
		public List<string> UsageLimitDataAsStringList
		{
			get
			{
				return UsageLimitDataAsString.Split('\n').ToList();
			}
		}

		/// <summary>
		/// The usage limit data, as a blob list
		/// </summary>
		public List<byte[]> UsageLimitDataAsList
		{
			get
			{
				byte[] blob;
				byte[] item;
				List<byte[]> list = new List<byte[]>();
				int typeLength = this.UsageLimitDataTypeLength, index = 0;

				if (typeLength == 0)
					throw new LicenseException("Not allowed for string data");

				blob = this.UsageLimitData;
				if (blob == null || blob.Length == 0)
					return list;

				if (blob.Length % typeLength != 0)
					throw new LicenseException("Length of data is invalid");

				while (index < blob.Length)
				{
					item = LicenseUtils.Copy(blob, index, typeLength);
					list.Add(item);
					index += typeLength;
				}

				return list;
			}
		}

		/// <summary>
		/// Tell if there is a signature attached to this license
		/// </summary>
		public bool HasSignature
		{
			get
			{
				return SignatureBuffer != null;
			}
		}

		/// <summary>
		/// Verifies the cryptographic signature, given the software's public key
		/// </summary>
		/// <param name="SignatureHeader">the expected signature header</param>
		/// <param name="PublicKey">the software's compressed public key, without its leading byte</param>
		public void VerifySignature(byte SignatureHeader, byte[] PublicKey)
		{
			if (this.SignatureHeader != SignatureHeader)
				throw new LicenseException("This license is not supported by this software");
			VerifySignature(PublicKey);
		}

		public bool TryVerifySignature(byte SignatureHeader, byte[] PublicKey)
		{
			try
			{
				VerifySignature(SignatureHeader, PublicKey);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Verifies the cryptographic signature, given the software's public key
		/// </summary>
		/// <param name="PublicKey">the software's compressed public key, without its leading byte</param>
		public void VerifySignature(byte[] PublicKey)
		{
			Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters pkey;
			pkey = LicenseCrypto.ImportPublicKey(PublicKey, true);
			byte[] serialized = this.Serialize();
			if (!LicenseCrypto.Verify(pkey, serialized, this.SignatureBuffer))
				throw new LicenseException("The license's signature is invalid");
		}

		public bool TryVerifySignature(byte[] PublicKey)
		{
			try
			{
				VerifySignature(PublicKey);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Verifies the start/end dates
		/// </summary>
		public bool TryVerifyDateRange(DateTime currentDateTime)
		{
			if (HasStartDate)
			{
				if (currentDateTime.Year < StartDate.Year)
					return false;
				else if (currentDateTime.Year == StartDate.Year)
				{
					if (currentDateTime.DayOfYear < StartDate.DayOfYear)
						return false;
				}
			}
			if (HasEndDate)
			{
				if (currentDateTime.Year > EndDate.Year)
					return false;
				if (currentDateTime.Year == EndDate.Year)
				{
					if (currentDateTime.DayOfYear > EndDate.DayOfYear)
						return false;
				}
			}
			return true;
		}
		public bool TryVerifyDateRange()
		{
			return TryVerifyDateRange(DateTime.Now);
		}

		/// <summary>
		/// Verifies the time limit
		/// </summary>
		public bool TryVerifyTimeLimit(DateTime loadedDateTime, DateTime currentDateTime)
		{
			if (HasTimeLimit)
			{
				if (loadedDateTime > currentDateTime)
					return false;
				if (loadedDateTime.AddMinutes(TimeLimit) < currentDateTime)
					return false;
			}
			return true;
		}
		public bool TryVerifyTimeLimit(DateTime currentDateTime)
		{
			return TryVerifyTimeLimit(LicenseSecrets.LoadedDateTime, currentDateTime);
		}
		public bool TryVerifyTimeLimit()
		{
			return TryVerifyTimeLimit(DateTime.Now);
		}

		internal bool FindUsageLimitData(byte[] Lookup)
		{
			if (UsageLimitData != null)
			{
				for (int i = 0; i < UsageLimitData.Length; i += Lookup.Length)
				{
					bool found = true;
					for (int j = 0; j < Lookup.Length; j++)
					{
						if (UsageLimitData[i + j] != Lookup[j])
						{
							found = false;
							break;
						}
					}
					if (found)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Tell if this license requires a DeviceId from the device
		/// </summary>
		/// <returns>true if yes</returns>
		public bool NeedDeviceId()
		{
			if (HasUsageLimit)
			{
				switch (UsageLimitType)
				{
					case UsageLimitTypeE.Device4:
					case UsageLimitTypeE.Device6:
					case UsageLimitTypeE.Device8:
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Test a device ID against the license
		/// </summary>
		/// <returns>true if match</returns>
		public bool TryVerifyDeviceId(byte[] DeviceId)
		{
			if (HasUsageLimit)
			{
				int TypeLength = 0;
				switch (UsageLimitType)
				{
					case UsageLimitTypeE.Device4:
						TypeLength = 4;
						break;
					case UsageLimitTypeE.Device6:
						TypeLength = 6;
						break;
					case UsageLimitTypeE.Device8:
						TypeLength = 8;
						break;
				}
				if (TypeLength != 0)
				{
					if (DeviceId == null)
						return false;
					if (DeviceId.Length != TypeLength)
						return false;
					return FindUsageLimitData(DeviceId);
				}
			}
			return true;
		}

		/// <summary>
		/// Tell if this license requires a Constant from the target device/module
		/// </summary>
		/// <returns>true if yes</returns>
		public bool NeedConstant()
		{
			if (HasUsageLimit)
			{
				switch (UsageLimitType)
				{
					case UsageLimitTypeE.Constant4:
					case UsageLimitTypeE.Constant6:
					case UsageLimitTypeE.Constant8:
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Test a Constant against the license
		/// </summary>
		/// <returns>true if match</returns>
		public bool TryVerifyConstant(byte[] Constant)
		{
			if (HasUsageLimit)
			{
				int TypeLength = 0;
				switch (UsageLimitType)
				{
					case UsageLimitTypeE.Constant4:
						TypeLength = 4;
						break;
					case UsageLimitTypeE.Constant6:
						TypeLength = 6;
						break;
					case UsageLimitTypeE.Constant8:
						TypeLength = 8;
						break;
				}
				if (TypeLength != 0)
				{
					if (Constant == null)
						return false;
					if (Constant.Length != TypeLength)
						return false;
					return FindUsageLimitData(Constant);
				}
			}
			return true;
		}

		/// <summary>
		/// Test a MachineId against the license
		/// </summary>
		/// <returns>true if match</returns>
		public bool TryVerifyMachineId(byte[] MachineId)
		{
			if (HasUsageLimit && UsageLimitType == UsageLimitTypeE.Machine)
			{
				if (MachineId == null)
					return false;
				if (MachineId.Length != 8)
					return false;
				return FindUsageLimitData(MachineId);
			}
			return true;
		}
		/// <summary>
		/// Test the current MachineId against the license
		/// </summary>
		/// <returns>true if match</returns>
		public bool TryVerifyMachineId()
		{
			if (HasUsageLimit && (UsageLimitType == UsageLimitTypeE.Machine)
				&& (LicenseSecrets.MachineId == null))
				LicenseSecrets.MachineId = LicenseMachine.ReadId();
			return TryVerifyMachineId(LicenseSecrets.MachineId);
		}

		/// <summary>
		/// End date for unlimited licenses
		/// </summary>
		protected UInt16 wEndDate = 0xFFFF;


		/// <summary>
		/// Utility: convert a word into a DateTime
		/// </summary>
		/// <param name="value">the word</param>
		/// <returns>the date</returns>
		protected static DateTime WordToDate(UInt16 value)
		{
			int tmpDay = value & 31;
			if (tmpDay == 31)
				tmpDay = 0;
			tmpDay++;
			value >>= 5;
			int tmpMonth = value & 15;
			if (tmpMonth == 15)
				tmpMonth = 0;
			tmpMonth++;
			value >>= 4;
			return new DateTime((value & 127) + 2000, tmpMonth, tmpDay);
		}

		/// <summary>
		/// Utility: convert a DateTime into a word
		/// </summary>
		/// <param name="value">the date</param>
		/// <returns>the word</returns>
		protected static UInt16 DateToWord(DateTime value)
		{
			int tmpDay = value.Day - 1;
			int tmpMonth = value.Month - 1;
			int tmpYear = value.Year;
			if (tmpYear < 2000)
			{
				tmpDay = 0;
				tmpMonth = 0;
				tmpYear = 0;
			}
			else
			{
				tmpYear -= 2000;
				if (tmpYear > 127)
				{
					tmpDay = 30;
					tmpMonth = 11;
					tmpYear = 127;
				}
			}
			return (UInt16)(((UInt16)(((UInt16)(0 | (byte)(tmpYear & 127)) << 4) | (byte)(tmpMonth & 15)) << 5) | (byte)(tmpDay & 31));
		}

		/// <summary>
		/// Utility: get the length of usage data, given the type
		/// </summary>
		/// <param name="type">the type</param>
		/// <returns>the length, 0 for text data</returns>
		protected static int LengthOfUsageDataType(UsageLimitTypeE type)
		{
			switch (type)
			{
				case UsageLimitTypeE.Device4:
				case UsageLimitTypeE.Constant4:
					return 4;
				case UsageLimitTypeE.Device6:
				case UsageLimitTypeE.Constant6:
					return 6;
				case UsageLimitTypeE.Device8:
				case UsageLimitTypeE.Constant8:
					return 8;
				case UsageLimitTypeE.Machine:
					return 8;
			}
			return 0;
		}

		private static int LengthOfLength(int length)
		{
			if (length < 128)
				return 1;
			if (length < 32768)
				return 3;
			if (length < 8388608)
				return 4;
			return 0;
		}

		/// <summary>
		/// Serialize the contents into a byte buffer, to be used by <see cref="Deserialize"/> and to be signed by ECC
		/// </summary>
		/// <returns>the byte buffer</returns>
		internal byte[] Serialize()
		{
			int length = 3;
			if ((Bitmap & BitmapFlags.HasVersionMin) != 0)
				length += 2;
			if ((Bitmap & BitmapFlags.HasVersionMax) != 0)
				length += 2;
			if ((Bitmap & BitmapFlags.HasStartDate) != 0)
				length += 2;
			if ((Bitmap & BitmapFlags.HasEndDate) != 0)
				length += 2;
			if ((Bitmap & BitmapFlags.HasFeatures) != 0)
				length++;
			if ((Bitmap & BitmapFlags.HasTimeLimit) != 0)
				length++;
			if ((Bitmap & BitmapFlags.HasUsageLimit) != 0)
			{
				length++;
				if (UsageLimitData != null)
				{
					length += LengthOfLength(UsageLimitData.Length);
					length += UsageLimitData.Length;
				}
				else
					length += 1;
			}

			byte[] buffer = new byte[length];
			int p = 0;

			buffer[p++] = (byte)(SoftwareId >> 8);
			buffer[p++] = (byte)SoftwareId;

			buffer[p++] = (byte)Bitmap;

			if ((Bitmap & BitmapFlags.HasVersionMin) != 0)
			{
				buffer[p++] = (byte)(wVersionMin >> 8);
				buffer[p++] = (byte)wVersionMin;
			}

			if ((Bitmap & BitmapFlags.HasVersionMax) != 0)
			{
				buffer[p++] = (byte)(wVersionMax >> 8);
				buffer[p++] = (byte)wVersionMax;
			}

			if ((Bitmap & BitmapFlags.HasStartDate) != 0)
			{
				buffer[p++] = (byte)(wStartDate >> 8);
				buffer[p++] = (byte)wStartDate;
			}

			if ((Bitmap & BitmapFlags.HasEndDate) != 0)
			{
				buffer[p++] = (byte)(wEndDate >> 8);
				buffer[p++] = (byte)wEndDate;
			}

			if ((Bitmap & BitmapFlags.HasFeatures) != 0)
				buffer[p++] = Features;

			if ((Bitmap & BitmapFlags.HasTimeLimit) != 0)
				buffer[p++] = TimeLimit;

			if ((Bitmap & BitmapFlags.HasUsageLimit) != 0)
			{
				buffer[p++] = (byte)UsageLimitType;
				if (UsageLimitData != null)
				{
					int n = UsageLimitData.Length;
					if (n < 128)
					{
						buffer[p++] = (byte)n;
					}
					else if (n < 32768)
					{
						buffer[p++] = 0x82;
						buffer[p++] = (byte)(n >> 8);
						buffer[p++] = (byte)(n & 0xFF);
					}
					else if (n < 8388608)
					{
						buffer[p++] = 0x83;
						buffer[p++] = (byte)(n >> 16);
						buffer[p++] = (byte)(n >> 8);
						buffer[p++] = (byte)(n & 0xFF);
					}
					else
					{
						throw new ArgumentOutOfRangeException();
					}
					for (int i = 0; i < n; i++)
						buffer[p++] = UsageLimitData[i];
				}
				else
					buffer[p++] = 0;
			}

			return buffer;
		}

		/// <summary>
		/// Deserialize a byte buffer into the license's contents
		/// </summary>
		/// <param name="buffer">the byte buffer</param>
		/// <param name="expectSignature">true if the buffer is expected to contain a signature, e.g. for a license; false in case of a request</param>
		/// <returns>a valid LicenseData object</returns>
		internal static LicenseData Deserialize(byte[] buffer, bool expectSignature)
		{
			if (buffer.Length >= 3)
			{
				LicenseData result = new LicenseData();

				int p = 0;

				result.SoftwareId |= buffer[p++];
				result.SoftwareId <<= 8;
				result.SoftwareId |= buffer[p++];

				result.Bitmap = (BitmapFlags)buffer[p++];

				int minLength = 3;
				if ((result.Bitmap & BitmapFlags.HasVersionMin) != 0)
					minLength += 2;
				if ((result.Bitmap & BitmapFlags.HasVersionMax) != 0)
					minLength += 2;
				if ((result.Bitmap & BitmapFlags.HasStartDate) != 0)
					minLength += 2;
				if ((result.Bitmap & BitmapFlags.HasEndDate) != 0)
					minLength += 2;
				if ((result.Bitmap & BitmapFlags.HasFeatures) != 0)
					minLength += 1;
				if ((result.Bitmap & BitmapFlags.HasTimeLimit) != 0)
					minLength += 1;
				if ((result.Bitmap & BitmapFlags.HasUsageLimit) != 0)
					minLength += 1;

				if (buffer.Length >= minLength)
				{
					if ((result.Bitmap & BitmapFlags.HasVersionMin) != 0)
					{
						result.wVersionMin = 0;
						result.wVersionMin |= buffer[p++];
						result.wVersionMin <<= 8;
						result.wVersionMin |= buffer[p++];
					}

					if ((result.Bitmap & BitmapFlags.HasVersionMax) != 0)
					{
						result.wVersionMax = 0;
						result.wVersionMax |= buffer[p++];
						result.wVersionMax <<= 8;
						result.wVersionMax |= buffer[p++];
					}

					if ((result.Bitmap & BitmapFlags.HasStartDate) != 0)
					{
						result.wStartDate = 0;
						result.wStartDate |= buffer[p++];
						result.wStartDate <<= 8;
						result.wStartDate |= buffer[p++];
					}

					if ((result.Bitmap & BitmapFlags.HasEndDate) != 0)
					{
						result.wEndDate = 0;
						result.wEndDate |= buffer[p++];
						result.wEndDate <<= 8;
						result.wEndDate |= buffer[p++];
					}

					if ((result.Bitmap & BitmapFlags.HasFeatures) != 0)
						result.Features = buffer[p++];

					if ((result.Bitmap & BitmapFlags.HasTimeLimit) != 0)
						result.TimeLimit = buffer[p++];

					if ((result.Bitmap & BitmapFlags.HasUsageLimit) != 0)
					{
						result.UsageLimitType = (UsageLimitTypeE)buffer[p++];

						if (p < buffer.Length)
						{
							int n = 0;
							if ((buffer[p] & 0x80) != 0)
							{
								int c = buffer[p++] & 0x7F;
								if (c > 3)
									throw new LicenseException("Invalid license block");
								if (p + c > buffer.Length)
									throw new LicenseException("Invalid license block");
								while (c > 0)
								{
									c--;
									n <<= 8;
									n |= buffer[p++];
								}
							}
							else
							{
								n = buffer[p++];
							}
							if (p + n > buffer.Length)
								throw new LicenseException("Invalid license block");
							result.UsageLimitData = new byte[n];
							for (int i = 0; i < n; i++)
							{
								result.UsageLimitData[i] = buffer[p++];
							}
						}
					}

					if (p == buffer.Length)
					{
						// This is a request
						if (expectSignature)
							throw new LicenseException("Invalid license block");
						result.SignatureHeader = 0;
						result.SignatureBuffer = null;
					}
					else
					{
						// This is a license
						if (!expectSignature)
							throw new LicenseException("Invalid license block");
						int n = buffer.Length - p;
						result.SignatureHeader = buffer[p++];
						result.SignatureBuffer = new byte[n - 1];
						for (int i = 0; i < result.SignatureBuffer.Length; i++)
						{
							result.SignatureBuffer[i] = buffer[p++];
						}
					}

					return result;
				}
			}

			throw new LicenseException("Invalid license block");
		}

		/// <summary>
		/// Deserialize a request string into the license's contents (content of the request to be serialized back into a string by the product)
		/// </summary>
		/// <param name="requestString">the request string</param>
		/// <returns>a valid LicenseData object</returns>
		public static LicenseData DeserializeRequest(string requestString)
		{
			byte[] buffer = LicenseUtils.Base32Decode(requestString);
			if (buffer == null)
				throw new LicenseException("Invalid license string");

			buffer = LicenseUtils.Unarmor(LicenseSecrets.RequestProtectAesKey, buffer);

			return Deserialize(buffer, false);
		}

		/// <summary>
		/// Deserialize a license string into the license's contents (content of the license to be serialized back into a string to be used as a license response)
		/// </summary>
		/// <param name="licenseString">the license string</param>
		/// <returns>a valid LicenseData object</returns>
		public static LicenseData DeserializeLicense(string licenseString)
		{
			byte[] buffer = LicenseUtils.Base32Decode(licenseString);
			if (buffer == null)
				throw new LicenseException("Invalid license string");

			byte[] salt = null;
			if (buffer.Length > 4)
				salt = LicenseUtils.Copy(buffer, 0, 4);

			buffer = LicenseUtils.Unarmor(LicenseSecrets.RequestProtectAesKey, buffer);

			LicenseData request = Deserialize(buffer, true);
			if (request != null)
				request._DeserialiazedFromSalt = salt;

			return request;
		}
		public static LicenseData TryDeserializeLicense(string licenseString)
		{
			try
			{
				return DeserializeLicense(licenseString);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Serialize the license's contents (content of the request) back into a string to be displayed on the product's console
		/// </summary>
		/// <returns>the request string</returns>
		public string SerializeRequest()
		{
			return LicenseUtils.Base32Encode(LicenseUtils.Armor(LicenseSecrets.RequestProtectAesKey, Serialize()), false);
		}

		/// <summary>
		/// Serialize the license's contents (content of the license) back into a string to be entered on the product's console
		/// </summary>
		/// <returns>the license string</returns>
		public string SerializeLicense()
		{
			byte[] blob = Serialize();
			blob = LicenseUtils.Concat(blob, SignatureHeader);
			blob = LicenseUtils.Concat(blob, SignatureBuffer);
			blob = LicenseUtils.Armor(LicenseSecrets.RequestProtectAesKey, blob);
			return LicenseUtils.Base32Encode(blob, false);
		}

		/// <summary>
		/// Utility for VeldaNix: serialize the license's contents (content of the request) back into a string to be displayed on the product's console, using the salt from the license.
		/// VeldaNix will most likely use a license file as a request, since `DeserializeRequest` will fail
		/// due to the salt being absent at the beginning of a license string
		/// </summary>
		/// <returns>the request string</returns>
		public string ReserializeRequestFromLicense()
		{
			return LicenseUtils.Base32Encode(LicenseUtils.Armor(_DeserialiazedFromSalt, LicenseSecrets.RequestProtectAesKey, Serialize()), false);
		}
	}
}
