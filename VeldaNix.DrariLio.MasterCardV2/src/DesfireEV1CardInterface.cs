/*
 * Drives a Desfire EV1 card over a PC/SC channel for the card model held in the inherited
 * parentCard, which supplies the AID, the keys, the content to write and the sinks for content
 * that is read. Card commands go through one Desfire helper. Selection and authentication persist
 * on the card between commands, so each public method selects and authenticates again before it
 * works. Format runs root authentication, FormatPICC and root authentication again, then builds an
 * application with two AES keys and three files. Write and Read then use those files. Failures are
 * logged and shown through NotificationInteraction, and the method returns false.
 */
using System;

using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.PCSC.CardHelpers;
using VeldaNix.DrariLio.Config;
using static VeldaNix.DrariLio.Config.Interactions;

namespace VeldaNix.DrariLio.MasterCardV2
{
	internal class DesfireEV1CardInterface : CardInterface
	{
		/// <summary>
		/// Fits within the 24 bits a Desfire AID can hold; the methods here take the AID from
		/// parentCard.DesfireAid instead.
		/// </summary>
		public const uint DefaultAID = 0x4D4332U; 

		/// <summary>
		/// Records which PICC master key RootAuthenticate succeeded with. Erase and Format branch
		/// on it to decide whether the master key must be changed.
		/// </summary>
		enum AuthenticationState
		{
			None = 0,
			Null3DES,
			NullAES,
			ReadAES,
			WriteAES
		}

		/// <summary>
		/// Key 0 inside the application; Format authenticates it first with NullKey16 after
		/// creating the application, so it is also the key used to change the others.
		/// </summary>
		private const byte WriteKeyId = 0;
		private const byte ReadKeyId = 1;

		/// <summary>
		/// Plain data file. Read reads it before any authentication.
		/// </summary>
		private const byte PublicFileId = 1;
		private const UInt32 PublicFileSize = 64;

		private const byte SecureFileId = 2;
		private const UInt32 SecureFileDefaultSize = 2 * 1024;

		/// <summary>
		/// Cyclic record file holding ResponseFileDefaultRecordCount records of
		/// ResponseFileRecordSize bytes each.
		/// </summary>
		private const byte ResponseFileId = 3;
		private const UInt32 ResponseFileRecordSize = 64;
		private const UInt32 ResponseFileDefaultRecordCount = 10;

		/// <summary>
		/// Transport key tried for root authentication and for a freshly created application, and
		/// passed as the old key when the read key is replaced.
		/// </summary>
		private static byte[] NullKey16 = new byte[16];

		/// <summary>
		/// Created once in the constructor; every method except the static Recognize sends its
		/// commands through it.
		/// </summary>
		PCSC.CardHelpers.Desfire desfire;

		public override string GetDescription()
		{
			return "Desfire EV1";
		}

		/// <summary>
		/// Leaves UID and TotalCapacity as they were if either card query fails, so later key
		/// derivation may work with whatever UID the base class holds.
		/// </summary>
		public DesfireEV1CardInterface(PCSC.SCardChannel cardChannel)
		{
			Logger.Debug("Instanciating a new Desfire card over the PC/SC channel");

			if (!cardChannel.Connected)
				cardChannel.Connect();

			desfire = new PCSC.CardHelpers.Desfire(cardChannel, 1);

			// PC/SC Get Data pseudo-APDU for the reader-reported identifier; only a 7-byte reply
			// is accepted as the UID.
			PCSC.RAPDU rapdu = cardChannel.Transmit(new PCSC.CAPDU(0xFF, 0xCA, 0x00, 0x00, 0));
			if (rapdu != null && rapdu.SW == 0x9000)
			{
				byte[] soReply = rapdu.data.Bytes;
				Logger.Debug("Protocol ID=" + BinConvert.ToHex(soReply));
				if (soReply.Length == 7)
					UID = soReply;
			}

			Desfire.DF_VERSION_INFO version = default(Desfire.DF_VERSION_INFO);
			if (desfire.GetVersion(ref version) == Desfire.ST_SUCCESS)
			{
				// Storage size byte halved gives a power of two; for example 0x18 >> 1 = 12, and 1
				// << 12 = 4096 bytes.
				int sz = version.bSwStorageSize >> 1;
				sz = 1 << sz;
				TotalCapacity = (UInt32)sz;
			}
		}

        /// <summary>
        /// Replaces UID with the identifier returned by the card's own command. Callers invoke it
        /// only after a successful authentication, and they ignore its return value.
        /// </summary>
        private bool GetCardUID()
		{
			byte[] uid;

			if (desfire.GetCardUID(out uid) == Desfire.ST_SUCCESS)
			{
				Logger.Debug("Actual card ID=" + BinConvert.ToHex(uid));
				UID = uid;
				return true;
			}
			else
			{
				NotificationInteraction.Show(ENotificationType.Error, T._("Failed to read the card ID"));
				return false;
			}
		}

		/// <summary>
		/// Empty means the root directory lists no application. MustBe only decides whether a
		/// non-empty card is reported; communication errors are always reported.
		/// </summary>
		public override bool IsEmpty(bool MustBe)
		{
			long ret = desfire.SelectApplication(Desfire.AID_ROOT);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("IsEmpty -> failed to select the root application, rc={0})", ret);
				NotificationInteraction.Show(ENotificationType.Error, T._("Card communication error"));
				return false;
			}

			// count is both the buffer capacity passed in and the number of AIDs returned, so at
			// most 32 are listed.
			byte count = 32;
			UInt32[] aids = new UInt32[32];

			ret = desfire.GetApplicationIDs(count, ref aids, ref count);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("IsEmpty -> failed to list the applications, rc={0})", ret);
				NotificationInteraction.Show(ENotificationType.Error, T._("Card communication error"));
				return false;
			}

			if (count > 0)
			{
				Logger.Debug("IsEmpty -> the card already has {0} application(s)", count);
				if (MustBe)
					NotificationInteraction.Show(ENotificationType.Error, T._("The card is not empty"));
				return false;
			}

			Logger.Debug("IsEmpty -> YES");
			return true;
		}

		/// <summary>
		/// Formatted means the configured AID can be selected and each key parentCard knows
		/// authenticates. A null key skips that check, so with no keys known, selection alone
		/// decides.
		/// </summary>
		public override bool IsFormatted(bool MustBe)
		{
			Logger.Debug("Is the Desfire card formatted?");

			long ret;
			byte[] secretKey;
			UInt32 aid = parentCard.DesfireAid;

			ret = desfire.SelectApplication(aid);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("Is the Desfire card formatted? -> NO (AID {0:X06} not found, rc={1})", aid, ret);
				if (MustBe)
					NotificationInteraction.Show(ENotificationType.Error, T._("The card is not formatted"));
				return false;
			}

			secretKey = parentCard.GetSecretKeyRead();
			if (secretKey != null)
			{
				Logger.Debug("Authenticating with the read key");
				ret = desfire.AuthenticateAes(ReadKeyId, secretKey);
				if (ret != Desfire.ST_SUCCESS)
				{
					Logger.Debug("Is the Desfire card formatted? -> NO (authentication failed with read key, rc={0})", ret);
					if (MustBe)
						NotificationInteraction.Show(ENotificationType.Error, T._("The card doesn't have the expected authentication key"));
					return false;
				}
			}

			// The write key is derived from the AID and UID, so a wrong UID makes this check fail
			// even on a card formatted by this code.
			secretKey = parentCard.GetSecretKeyWrite(aid, UID);
			if (secretKey != null)
			{
				Logger.Debug("Authenticating with the write key");
				ret = desfire.AuthenticateAes(WriteKeyId, secretKey);
				if (ret != Desfire.ST_SUCCESS)
				{
					Logger.Debug("Is the Desfire card formatted? -> NO (authentication failed with write key, rc={0})", ret);
					if (MustBe)
						NotificationInteraction.Show(ENotificationType.Error, T._("The card doesn't have the expected authentication key"));
					return false;
				}
			}

			Logger.Debug("Is the Desfire card formatted? -> YES");
			return true;
		}

		/// <summary>
		/// Tries the keys in order: the master key from GetSecretKeyWrite(0, UID), then NullKey16
		/// as AES, then NullKey16 in ISO DES/3DES mode. The first success sets state. On total
		/// failure state stays None and the user is told.
		/// </summary>
		private bool RootAuthenticate(out AuthenticationState state)
		{
			long ret;
			byte[] secretKey;

			state = AuthenticationState.None;
			Logger.Debug("Root authentication...");

			ret = desfire.SelectApplication(Desfire.AID_ROOT);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("Root authentication -> failed to select the root application, rc={0})", ret);
				NotificationInteraction.Show(ENotificationType.Error, T._("Card communication error"));
				return false;
			}

            /* Master key has already been changed ? */
            secretKey = parentCard.GetSecretKeyWrite(0, UID);
            if (secretKey != null)
			{
                Logger.Debug("Authenticating with our master key");
                ret = desfire.AuthenticateAes((byte)0, secretKey);
                if (ret == Desfire.ST_SUCCESS)
				{
                    Logger.Debug("Root authentication -> OK with our key");
                    state = AuthenticationState.WriteAES;
                    return true;
				}
			}

			/* Master key is still NOT changed */
			ret = desfire.AuthenticateAes((byte)0, NullKey16);
			if (ret == Desfire.ST_SUCCESS)
			{
				Logger.Debug("Root authentication -> OK with the transport key, AES mode");
				state = AuthenticationState.NullAES;
				// The UID is refreshed only on the transport-key paths. On the first path, UID was
				// already used to derive the key that worked.
				GetCardUID();
				return true;
			}

			ret = desfire.AuthenticateIso((byte)0, NullKey16);
			if (ret == Desfire.ST_SUCCESS)
			{
				Logger.Debug("Root authentication -> OK with the transport key, DES/3DES mode");
				state = AuthenticationState.Null3DES;
				GetCardUID();
				return true;
			}

			Logger.Debug("Root authentication KO, key is unknown");
			NotificationInteraction.Show(ENotificationType.Error, T._("Card master key is unknown"));
			return false;
		}

		/// <summary>
		/// Probes by really authenticating, so the card is left selected at root and authenticated.
		/// </summary>
		public override bool IsErasable()
		{
			AuthenticationState state;
			bool res = RootAuthenticate(out state);
			Logger.Debug("Is the Desfire card erasable ? -> {0}", res ? "YES" : "NO");
			return res;
		}

		/// <summary>
		/// FormatPICC deletes every application but keeps the master key. The second
		/// RootAuthenticate re-establishes the session and reports which key is now in place, and
		/// that decides whether to reset it.
		/// </summary>
		public override bool Erase()
		{
			long ret;
			AuthenticationState state;

			if (!RootAuthenticate(out state))
				return false;

			Logger.Debug("Erasing the card...");

			ret = desfire.FormatPICC();
            if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("FormatPICC failed, rc={0})", ret);
				NotificationInteraction.Show(ENotificationType.Error, T._("Failed to erase the card"));
				return false;
			}

			if (!RootAuthenticate(out state))
				return false;

			switch (state)
			{
				case AuthenticationState.NullAES:
				case AuthenticationState.Null3DES:
					/* No need to change the master key */
					break;

				case AuthenticationState.WriteAES:
					// Changes the key currently authenticated with, so no old key is passed;
					// afterwards root authentication with NullKey16 in AES mode is expected to
					// succeed.
					ret = desfire.ChangeKeyAes(0x80, 0x00, NullKey16, null);
					if (ret != Desfire.ST_SUCCESS)
					{
						Logger.Debug("ChangeKeyAes (master key) failed, rc={0})", ret);
						NotificationInteraction.Show(ENotificationType.Error, T._("Failed to set the new card master key"));
						return false;
					}
					break;

				default:
					NotificationInteraction.Show(ENotificationType.Error, T._("The state of the card is unknown"));
					return false;
			}

			Logger.Debug("Desfire card erased");
			return true;
		}

		public override bool IsFormattable()
		{
			AuthenticationState state;
			bool res = RootAuthenticate(out state);
			Logger.Debug("Is the Desfire card formattable ? -> {0}", res ? "YES" : "NO");
			return res;
		}
		
		/// <summary>
		/// After a failure past the master key change, the card is left partly built. A retry still
		/// works, because the first RootAuthenticate succeeds in WriteAES and FormatPICC then
		/// removes the partial application.
		/// </summary>
		public override bool Format()
		{
			long ret;
			byte[] secretKey;
			AuthenticationState state;

			if (!RootAuthenticate(out state))
				return false;

			Logger.Debug("Formatting the card...");

			ret = desfire.FormatPICC();
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("FormatPICC failed, rc={0})", ret);
				NotificationInteraction.Show(ENotificationType.Error, T._("Failed to erase the card"));
				return false;
			}
			if (!RootAuthenticate(out state))
				return false;

			switch (state)
			{
				case AuthenticationState.NullAES:
				case AuthenticationState.Null3DES:
					// Only a card still on the transport key gets the derived master key. A card
					// already in WriteAES keeps its key.
					secretKey = parentCard.GetSecretKeyWrite(0, UID);
					Logger.Debug("Setting new master key");
					ret = desfire.ChangeKeyAes(0x80, 0xA2, secretKey, null);
					if (ret != Desfire.ST_SUCCESS)
					{
						Logger.Debug("ChangeKeyAes (master key) failed, rc={0})", ret);
						NotificationInteraction.Show(ENotificationType.Error, T._("Failed to set the new card master key"));
						return false;
					}
					break;

				case AuthenticationState.WriteAES:
					break;

				default:
					NotificationInteraction.Show(ENotificationType.Error, T._("The state of the card is unknown"));
					return false;
			}

			UInt32 aid = parentCard.DesfireAid;
			Logger.Debug("Creating the application and files, AID={0:X06})", aid);

			// A new application starts with NullKey16 keys, which is why the authentication below
			// uses it.
			ret = desfire.CreateApplication(aid, 0x03, 0x82);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("CreateApplication failed, rc={0})", ret);
				goto __error;
			}

			ret = desfire.SelectApplication(aid);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("SelectApplication failed, rc={0})", ret);
				goto __error;
			}

			ret = desfire.AuthenticateAes((byte)0, NullKey16);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("AuthenticateAes (transport key) failed, rc={0})", ret);
				goto __error;
			}

			secretKey = parentCard.GetSecretKeyRead();
			Logger.Debug("Setting new read key");

			// The read key is not the one authenticated with, so its old value NullKey16 must be
			// supplied.
			ret = desfire.ChangeKeyAes(ReadKeyId, 0, secretKey, NullKey16);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("ChangeKeyAes (read key) failed, rc={0})", ret);
				goto __error;
			}

			secretKey = parentCard.GetSecretKeyWrite(aid, UID);

			// Key 0 is the key in use, so no old key is given. Changing it ends the session, hence
			// the fresh authentication with the new write key before any file is created.
			ret = desfire.ChangeKeyAes(WriteKeyId, 0, secretKey, null);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("ChangeKeyAes (write key) failed, rc={0})", ret);
				goto __error;
			}

			Logger.Debug("Setting new write key");

			ret = desfire.AuthenticateAes(WriteKeyId, secretKey);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("AuthenticateAes (write key) failed, rc={0})", ret);
				goto __error;
			}

			// Files are created while authenticated with the write key. The second argument is 3
			// only for the secure file, matching the value Write passes when it writes that file.
			ret = desfire.CreateStdDataFile(PublicFileId, 0, 0xE000, PublicFileSize);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("Create public file failed, rc={0})", ret);
				goto __error;
			}

			ret = desfire.CreateStdDataFile(SecureFileId, 3, 0x1000, SecureFileDefaultSize);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("Create secure file failed, rc={0})", ret);
				goto __error;
			}

			ret = desfire.CreateCyclicRecordFile(ResponseFileId, 0, 0x1100, ResponseFileRecordSize, ResponseFileDefaultRecordCount);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("Create response file failed, rc={0})", ret);
				goto __error;
			}

			Logger.Debug("Desfire card formatted");
			return true;

		__error:
			NotificationInteraction.Show(ENotificationType.Error, T._("An error has occured while formatting the card"));
			return false;
		}

		/// <summary>
		/// Always true; any problem surfaces from Write itself.
		/// </summary>
		public override bool IsWritable()
		{
			return true;
		}

		/// <summary>
		/// Order matters: select, authenticate with the write key, write both data files from
		/// offset 0, clear the response records, then commit. The clear takes effect only after
		/// CommitTransaction. Content longer than 64 or 2048 bytes does not fit the files Format
		/// creates.
		/// </summary>
		public override bool Write()
		{
			long ret;
			byte[] secretKey, content;
			UInt32 aid = parentCard.DesfireAid;

			Logger.Debug("Writing the card...");
			Logger.Debug("Selecting the application, AID={0:X06})", aid);

			ret = desfire.SelectApplication(aid);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("SelectApplication failed, rc={0})", ret);
				NotificationInteraction.Show(ENotificationType.Error, T._("Failed to enter the card application"));
				return false;
			}

			secretKey = parentCard.GetSecretKeyWrite(aid, UID);

			Logger.Debug("Authenticating with the write key");

			ret = desfire.AuthenticateAes(WriteKeyId, secretKey);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("AuthenticateAes (write key) failed, rc={0})", ret);
				NotificationInteraction.Show(ENotificationType.Error, T._("Failed to get authenticated over the card application"));
				return false;
			}
			
			content = parentCard.PublicContent;

			Logger.Debug("Public content={0}", BinConvert.ToHex(content));

			ret = desfire.WriteData(PublicFileId, 0, 0, (UInt32)content.Length, content);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("WriteData (public file) failed, rc={0})", ret);
				goto __error;
			}

			content = parentCard.SecureContent;

			Logger.Debug("Secure content={0}", BinConvert.ToHex(content));

			ret = desfire.WriteData(SecureFileId, 3, 0, (UInt32)content.Length, content);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("WriteData (secure file) failed, rc={0})", ret);
				goto __error;
			}

			ret = desfire.ClearRecordFile(ResponseFileId);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("ClearRecordFile (response file) failed, rc={0})", ret);
				goto __error;
			}

			ret = desfire.CommitTransaction();
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("CommitTransaction failed, rc={0})", ret);
				goto __error;
			}

			Logger.Debug("Desfire card written");
			return true;

		__error:
			NotificationInteraction.Show(ENotificationType.Error, T._("An error has occured while writing the card"));
			return false;
		}

		/// <summary>
		/// The public file is read and handed to parentCard before any authentication. Without a
		/// known read key, Read stops there and still returns true. Otherwise it authenticates,
		/// refreshes the UID, reads the secure file, and then reads response records one by one.
		/// </summary>
		public override bool Read()
		{
			long ret;
			byte[] secretKey, content;
			UInt32 aid = parentCard.DesfireAid, size = 0;

			Logger.Debug("Reading the card...");
			Logger.Debug("Selecting the application, AID={0:X06})", aid);

			ret = desfire.SelectApplication(aid);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("SelectApplication failed, rc={0})", ret);
				NotificationInteraction.Show(ENotificationType.Error, T._("Failed to enter the card application"));
				return false;
			}

			// 8192 bytes leaves room for either data file; size receives the bytes actually read,
			// and only that many are passed on.
			content = new byte[8192];

			ret = desfire.ReadData2(PublicFileId, 0, 0, ref content, ref size);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("ReadData (public file) failed, rc={0})", ret);
				goto __error;
			}

			Logger.Debug("Public content={0}", BinConvert.ToHex(content, (int)size));

			parentCard.AddContent(content, (int)size);

			secretKey = parentCard.GetSecretKeyRead();
			if (secretKey == null)
			{
				Logger.Debug("Don't know the read key, skipping secure file");
				goto __end;
			}

			Logger.Debug("Authenticating with the read key");

			ret = desfire.AuthenticateAes(ReadKeyId, secretKey);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("AuthenticateAes (read key) failed, rc={0})", ret);
				NotificationInteraction.Show(ENotificationType.Error, T._("Failed to get authenticated over the card application"));
				return false;
			}

			Logger.Debug("Authenticated with read key, retrieving the UID...");
			GetCardUID();

			// Reuses content from the public read; size is overwritten with the secure file's
			// length.
			ret = desfire.ReadData2(SecureFileId, 0, 0, ref content, ref size);
			if (ret != Desfire.ST_SUCCESS)
			{
				Logger.Debug("ReadData (secure file) failed, rc={0})", ret);
				goto __error;
			}

			Logger.Debug("Secure content={0}", BinConvert.ToHex(content, (int)size));

			parentCard.AddContent(content, (int)size);

			// Records are read one at a time from number 0. The first failure ends the loop and is
			// not treated as an error, so an empty response file yields no responses.
			UInt32 recNum = 0;
			while (true)
			{
				UInt32 subSize = 0;
				content = new byte[ResponseFileRecordSize];

				ret = desfire.ReadRecords2(ResponseFileId, recNum, 1, ResponseFileRecordSize, ref content, ref subSize);
				if (ret != Desfire.ST_SUCCESS)
					break;

				Logger.Debug("Response{0}={1}", recNum, BinConvert.ToHex(content, (int)subSize));

				recNum++;
				// Passes the whole ResponseFileRecordSize buffer; subSize is used only in the log
				// line.
				parentCard.AddResponse(content);
			}

		__end:
			Logger.Debug("Desfire card read");
			return true;

		__error:
			NotificationInteraction.Show(ENotificationType.Error, T._("An error has occured while reading the card"));
			return false;
		}

		/// <summary>
		/// Treats any card that connects and accepts selection of the root application as a Desfire
		/// card. It uses a throwaway helper, so no instance is needed.
		/// </summary>
		public static bool Recognize(SCardChannel cardChannel)
		{
			if ((!cardChannel.Connected) && (!cardChannel.Connect()))
				return false;

			return new Desfire(cardChannel, 1).SelectApplication(Desfire.AID_ROOT) == Desfire.ST_SUCCESS;
		}
	}
}
