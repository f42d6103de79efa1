/*
 * Drives a MIFARE DESFire EV1 card through the card lifecycle (recognise, check, erase, format,
 * write, read) for the parent MasterCardV2 object, which supplies the application ID, the keys and
 * the content, and collects what is read. Each public operation selects an application,
 * authenticates, and then issues file commands through the Desfire helper. `Erase` and `Format`
 * first call `RootAuthenticate`, which picks the key the card master key currently accepts and
 * reports it as an `AuthenticationState` that decides the later steps. `UID` is set from the
 * reader at construction and refreshed from the card after some authentications, and the write
 * keys are derived from it. Any failure stops the operation, posts a translated error to
 * `parentCard.interactions` when that is set, and returns false.
 */
using System;

using VeldaNix.PCSC;
using VeldaNix.PCSC.CardHelpers;
using VeldaNix.LibCs;

namespace VeldaNix.SmartReader.MasterCardV2
{
    /// <summary>
    /// Card implementation for DESFire EV1; the application holds two AES keys, a read key and a
    /// write key, and three files, each numbered by the constants below.
    /// </summary>
    internal class DesfireEV1 : Card
    {
        public const uint DefaultAID = 0x4D4332; // "MC2"

        /// <summary>
        /// Key numbers inside the application: key 0 is the one `Format` and `Write` log in with,
        /// key 1 is the one `IsFormatted` and `Read` log in with for the secure file.
        /// </summary>
        const byte WriteKeyId = 0;
        const byte ReadKeyId = 1;
        const byte PublicFileId = 1;
        /// <summary>
        /// File sizes in bytes: the public file is 0x40 = 64 bytes and the secure file 0x800 = 2048
        /// bytes.
        /// </summary>
        const uint PublicFileSize = 0x40;
        const byte SecureFileId = 2;
        const uint SecureFileDefaultSize = 0x800;
        const byte ResponseFileId = 3;
        /// <summary>
        /// The response file is cyclic, so it holds at most 10 records of 64 bytes, 640 bytes in
        /// all.
        /// </summary>
        const uint ResponseFileRecordSize = 0x40;
        const uint ResponseFileDefaultRecordCount = 10;

        /// <summary>
        /// Shared, never modified key buffer: tried at root by `RootAuthenticate`, used for the
        /// first login to a freshly created application, passed as the old key when the read key is
        /// replaced, and written back as master key by `Erase`.
        /// </summary>
        static byte[] NullKey16 = new byte[16];

        MasterCardV2 parentCard;
        Desfire desfire;

        /// <summary>
        /// Connects the channel if needed, then reads the UID and the storage size; neither step
        /// throws on failure, so `UID` and `TotalCapacity` can stay unset when the card does not
        /// answer.
        /// </summary>
        public DesfireEV1(MasterCardV2 parentCard, SCardChannel cardChannel)
        {
            Logger.Debug("Instanciating a new Desfire card over the PC/SC channel");

            this.parentCard = parentCard;

            if (!cardChannel.Connected)
            {
                cardChannel.Connect();
            }

            desfire = new Desfire(cardChannel, 1);

            // Read the ID out of the PC/SC specific "Get Data" command
            RAPDU response = cardChannel.Transmit(new CAPDU(
                0xff, 0xCA, // Reads the ID
                0x00, 0x00, 0x00 // for target card
            ));
            Desfire.DF_VERSION_INFO version_info = new Desfire.DF_VERSION_INFO();
            if ((response != null) && (response.SW == 0x9000))
            {
                byte[] ver = response.data.Bytes;
                Logger.Debug("Protocol ID=" + BinConvert.ToHex(ver));

                // Only a 7-byte answer is kept as UID; any other length leaves `UID` as it was.
                if (ver.Length == 7)
                    UID = ver;
            }

            // `GetVersion` fills `version_info`; its storage-size byte gives the capacity below.
            long rc = desfire.GetVersion(ref version_info);
            if (rc == 0)
            {
                // Capacity is 2 raised to the storage-size byte shifted right by one, e.g. 0x18 >>
                // 1 = 12 gives 2^12 = 4096 bytes.
                int total_capacity_desfire = (int)Math.Pow(2.0 , (version_info.bSwStorageSize >> 1));
                TotalCapacity = (uint)total_capacity_desfire;
            }
        }

        /// <summary>
        /// Result of `RootAuthenticate`: which root key was accepted. `ReadAES` is never assigned
        /// in this class.
        /// </summary>
        enum AuthenticationState
        {
            None = 0,
            Null3DES,
            NullAES,
            ReadAES,
            WriteAES
        };

        /// <summary>
        /// Asks the card itself for its UID, which `GetCardUID` only returns after a successful
        /// authentication, and overwrites `UID` with it; on failure `UID` keeps its previous value.
        /// </summary>
        bool GetCardUID()
        {
            // Get the card as it is returned by the Desfire card
            byte[] uidDesfire;
            long rc = desfire.GetCardUID(out uidDesfire);
            if (rc == 0)
            {
                Logger.Debug("Actual card ID=" + BinConvert.ToHex(uidDesfire));
                UID = uidDesfire;
                return true;
            }
            else
            {
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Failed to read the card ID"));

                return false;
            }
        }

        /// <summary>
        /// Treats the card as formatted when the configured application can be selected and every
        /// key the parent knows is accepted; a key that the parent returns as null is skipped, not
        /// failed.
        /// </summary>
        public override bool IsFormatted()
        {
            Logger.Debug("Is the Desfire card formatted?");

            uint aid = parentCard.DesfireAid;
            long rc = desfire.SelectApplication(aid);
            if (rc != 0)
            {
                Logger.Debug("Is the Desfire card formatted? -> NO (AID {0:X06} not found, rc={1})", aid, rc);
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The card is not formatted"));

                return false;
            }

            // The read key is checked first, so after success the session ends up authenticated
            // with the write key when both are known.
            byte[] key = parentCard.GetSecretKeyRead();

            if (key != null)
            {
                Logger.Debug("Authenticating with the read key");

                rc = desfire.AuthenticateAes(ReadKeyId, key);
                if (rc != 0)
                {
                    Logger.Debug("Is the Desfire card formatted? -> NO (authentication failed with read key, rc={0})", rc);
                    if (parentCard.interactions != null)
                        parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The card doesn't have the expected authentication key"));

                    return false;
                }
            }

            // The write key is derived from the AID and the current UID, so a UID that is wrong or
            // unset makes this check fail.
            key = parentCard.GetSecretKeyWrite(aid, UID);
            if (key != null)
            {
                Logger.Debug("Authenticating with the write key");

                rc = desfire.AuthenticateAes(WriteKeyId, key);
                if (rc != 0)
                {
                    Logger.Debug("Is the Desfire card formatted? -> NO (authentication failed with write key, rc={0})", rc);
                    if (parentCard.interactions != null)
                        parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The card doesn't have the expected authentication key"));

                    return false;
                }
            }

            Logger.Debug("Is the Desfire card formatted? -> YES");
            return true;
        }

        /// <summary>
        /// Tries root keys from most to least specific: the card-specific AES key derived from the
        /// UID, then the transport key in AES mode, then the transport key in DES/3DES mode. The
        /// first success sets `state` and returns true; if all three fail, `state` stays `None`.
        /// </summary>
        bool RootAuthenticate(out AuthenticationState state)
        {
            state = AuthenticationState.None;

            Logger.Debug("Root authentication...");

            // AID 0 is the card-level (root) application that holds the card master key.
            long rc = desfire.SelectApplication(0);
            if (rc != 0)
            {
                Logger.Debug("Root authentication -> failed to select the root application, rc={0})", rc);
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Card communication error"));

                return false;
            }

            // Derived with AID 0, so this is a different key from the application write key used
            // elsewhere.
            byte[] key = parentCard.GetSecretKeyWrite(0, UID);
            if (key != null)
            {
                Logger.Debug("Authenticating with our key");
                rc = desfire.AuthenticateAes(0, key);
                if (rc == 0)
                {
                    Logger.Debug("Root authentication -> OK with our key");
                    state = AuthenticationState.WriteAES;
                    return true;
                }
            }

            // With the transport key the card UID is re-read from the card, replacing the
            // reader-supplied one before any key is derived from it.
            rc = desfire.AuthenticateAes(0, NullKey16);
            if (rc == 0)
            {
                Logger.Debug("Root authentication -> OK with the transport key, AES mode");
                state = AuthenticationState.NullAES;
                GetCardUID();
                return true;
            }

            rc = desfire.AuthenticateIso(0, NullKey16);
            if (rc == 0)
            {
                Logger.Debug("Root authentication -> OK with the transport key, DES/3DES mode");
                state = AuthenticationState.Null3DES;
                GetCardUID();
                return true;
            }

            Logger.Debug("Root authentication KO, key is unknown");
            if (parentCard.interactions != null)
                parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Card master key is unknown"));

            return false;
        }

        /// <summary>
        /// Only checks that some root key is accepted; nothing on the card changes, but the root
        /// application stays selected and authenticated.
        /// </summary>
        public override bool IsErasable()
        {
            // Try to authenticate with null key or our card-specific key at root level
            AuthenticationState state;
            bool result = RootAuthenticate(out state);

            Logger.Debug("Is the Desfire card erasable ? -> {0}", result ? "YES" : "NO");
            return result;
        }

        /// <summary>
        /// Wipes every application with `FormatPICC`, then leaves the card master key as the
        /// transport key whichever root key was accepted, so the card comes out blank.
        /// </summary>
        public override bool Erase()
        {
            // Try to authenticate with null key or our card-specific key at root level
            AuthenticationState state;
            if (!RootAuthenticate(out state))
            {
                return false;
            }

            Logger.Debug("Erasing the card...");

            // Erase the card
            long rc = desfire.FormatPICC();
            if (rc != 0)
            {
                Logger.Debug("FormatPICC failed, rc={0})", rc);
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Failed to erase the card"));

                return false;
            }

            // Re-authenticate after the format
            if (!RootAuthenticate(out state))
            {
                return false;
            }

            // A format leaves the master key itself untouched, so a card that still had our key
            // after re-authenticating gets the transport key written back here; cards in one of
            // the transport-key states need nothing more.
            if (state == AuthenticationState.WriteAES)
            {
                // Set the card master key back to the transport key
                rc = desfire.ChangeKeyAes(0x80, 0x00, NullKey16, null);
                if (rc != 0)
                {
                    Logger.Debug("ChangeKeyAes (master key) failed, rc={0})", rc);
                    if (parentCard.interactions != null)
                        parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Failed to set the new card master key"));

                    return false;
                }
            }
            else if ((state != AuthenticationState.Null3DES) && (state != AuthenticationState.NullAES))
            {
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The state of the card is unknown"));

                return false;
            }

            Logger.Debug("Desfire card erased");
            return true;
        }

        public override bool IsFormattable()
        {
            // Try to authenticate with null key or our card-specific key at root level
            AuthenticationState state;
            bool result = RootAuthenticate(out state);

            Logger.Debug("Is the Desfire card formattable ? -> {0}", result ? "YES" : "NO");
            return result;
        }

        /// <summary>
        /// Wipes the card, installs our card master key if the card still had the transport key,
        /// then creates the application, sets its read and write keys, and creates the three files.
        /// The order matters: each key change needs an authenticated session, and the files are
        /// created only after logging in with the final write key.
        /// </summary>
        public override bool Format()
        {
            // Try to authenticate with null key or our card-specific key at root level
            AuthenticationState state;
            if (!RootAuthenticate(out state))
            {
                return false;
            }

            Logger.Debug("Formatting the card...");

            // Erase the card
            long rc = desfire.FormatPICC();
            if (rc != 0)
            {
                Logger.Debug("FormatPICC failed, rc={0})", rc);
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Failed to erase the card"));

                return false;
            }

            // Re-authenticate after the format
            if (!RootAuthenticate(out state))
            {
                return false;
            }

            // `masterKey` depends on `UID`, which `RootAuthenticate` has just refreshed from the
            // card in both transport-key states.
            byte[] masterKey;

            if ((state == AuthenticationState.Null3DES) || (state == AuthenticationState.NullAES))
            {
                // Setting the correct master key and change rights for secure writing
                masterKey = parentCard.GetSecretKeyWrite(0, UID);
                Logger.Debug("Setting new master key");

                rc = desfire.ChangeKeyAes(0x80, 0x80 | 0x20 | 0x02, masterKey, null);
                if (rc != 0)
                {
                    Logger.Debug("ChangeKeyAes (master key) failed, rc={0})", rc);
                    if (parentCard.interactions != null)
                        parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Failed to set the new card master key"));

                    return false;
                }

            }
            else if (state == AuthenticationState.WriteAES)
            {
                // The card master key is already ours
            }
            else
            {
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The state of the card is unknown"));

                return false;
            }

            // Create SmartReader-related structures
            uint aid = parentCard.DesfireAid;
            Logger.Debug("Creating the application and files, AID={0:X06})", aid);

            // A failure here or in any later step jumps to `err`, leaving the card erased and
            // possibly only partly set up, with a root master key already changed.
            rc = desfire.CreateApplication(
                aid,
                0x03,
                0x80 | 0x02);
            if (rc != 0)
            {
                Logger.Debug("CreateApplication failed, rc={0})", rc);
                goto err;
            }

            rc = desfire.SelectApplication(aid);
            if (rc != 0)
            {
                Logger.Debug("SelectApplication failed, rc={0})", rc);
                goto err;
            }

            // A freshly created application starts with its keys equal to the transport key, so
            // the first login uses `NullKey16`.
            rc = desfire.AuthenticateAes(WriteKeyId, NullKey16);
            if (rc != 0)
            {
                Logger.Debug("AuthenticateAes (transport key) failed, rc={0})", rc);
                goto err;
            }

            byte[] readKey = parentCard.GetSecretKeyRead();
            Logger.Debug("Setting new read key");

            // The read key is not the key in use, so the card needs its old value, the transport
            // key, passed alongside; it is replaced before the write key because the session rests
            // on the old write key.
            rc = desfire.ChangeKeyAes(ReadKeyId, 0x00, readKey, NullKey16);
            if (rc != 0)
            {
                Logger.Debug("ChangeKeyAes (read key) failed, rc={0})", rc);
                goto err;
            }
		
            // Changes the key the session was opened with, so no old key is passed; the card ends
            // that session, hence the new login just below before any file is created.
            byte[] writeKey = parentCard.GetSecretKeyWrite(aid, UID);
            rc = desfire.ChangeKeyAes(WriteKeyId, 0x00, writeKey, null);
            if (rc != 0)
            {
                Logger.Debug("ChangeKeyAes (write key) failed, rc={0})", rc);
                goto err;
            }
            Logger.Debug("Setting new write key");

            rc = desfire.AuthenticateAes(WriteKeyId, writeKey);
            if (rc != 0)
            {
                Logger.Debug("AuthenticateAes (write key) failed, rc={0})", rc);
                goto err;
            }

            // The public file is 64 bytes and, unlike the other two, is read by `Read` without any
            // authentication.
            rc = desfire.CreateStdDataFile(
                PublicFileId,
                0x00,
                0xE000,
                PublicFileSize);
            if (rc != 0)
            {
                Logger.Debug("Create public file failed, rc={0})", rc);
                goto err;
            }

            // Created with communication mode 3, the same mode `Write` passes to `WriteData` for
            // this file.
            rc = desfire.CreateStdDataFile(
                SecureFileId,
                0x03,
                0x1000,
                SecureFileDefaultSize);
            if (rc != 0)
            {
                Logger.Debug("Create secure file failed, rc={0})", rc);
                goto err;
            }

            // Cyclic record file for responses: 10 records of 64 bytes.
            rc = desfire.CreateCyclicRecordFile(
                ResponseFileId,
                0x00,
                0x1100,
                ResponseFileRecordSize,
                ResponseFileDefaultRecordCount);
            if (rc != 0)
            {
                Logger.Debug("Create response file failed, rc={0})", rc);
                goto err;
            }

            Logger.Debug("Desfire card formatted");
            return true;

            // Shared exit for every failure after the master key step; the error is logged only by
            // the `Logger.Debug` call that jumped here.
            err:
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("An error has occured while formatting the card"));

                return false;
        }

        /// <summary>
        /// No card-side check is made; failures surface in `Write` itself.
        /// </summary>
        public override bool IsWritable()
        {
            return true;
        }

        /// <summary>
        /// Logs in with the write key and replaces both data files and empties the response file,
        /// then commits; the parent supplies the content and the key, derived from AID and `UID`.
        /// </summary>
        public override bool Write()
        {
            Logger.Debug("Writing the card...");

            uint aid = parentCard.DesfireAid;
            Logger.Debug("Selecting the application, AID={0:X06})", aid);

            long rc = desfire.SelectApplication(aid);
            if (rc != 0)
            {
                Logger.Debug("SelectApplication failed, rc={0})", rc);
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Failed to enter the card application"));

                return false;
            }

            byte[] writeKey = parentCard.GetSecretKeyWrite(aid, UID);
            Logger.Debug("Authenticating with the write key");

            rc = desfire.AuthenticateAes(WriteKeyId, writeKey);
            if (rc != 0)
            {
                Logger.Debug("AuthenticateAes (write key) failed, rc={0})", rc);
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Failed to get authenticated over the card application"));

                return false;
            }

            byte[] content = parentCard.PublicContent;
            Logger.Debug("Public content={0}", BinConvert.ToHex(content));
            // Writes the whole `PublicContent` at offset 0; content longer than the 64-byte file
            // makes the card return an error and ends the write at `err`.
            rc = desfire.WriteData(PublicFileId, 0, 0, (uint)content.Length, content);
            if (rc != 0)
            {
                Logger.Debug("WriteData (public file) failed, rc={0})", rc);
                goto err;
            }

            content = parentCard.SecureContent;
            Logger.Debug("Secure content={0}", BinConvert.ToHex(content));
            rc = desfire.WriteData(SecureFileId, 3, 0, (uint)content.Length, content);
            if (rc != 0)
            {
                Logger.Debug("WriteData (secure file) failed, rc={0})", rc);
                goto err;
            }

            // Clearing the cyclic file drops the responses written by previous use of the card.
            rc = desfire.ClearRecordFile(ResponseFileId);
            if (rc != 0)
            {
                Logger.Debug("ClearRecordFile (response file) failed, rc={0})", rc);
                goto err;
            }

            // The record clear is held by the card until this commit, so a failure before this
            // point leaves the old responses in place.
            rc = desfire.CommitTransaction();
            if (rc != 0)
            {
                Logger.Debug("CommitTransaction failed, rc={0})", rc);
                goto err;
            }

            Logger.Debug("Desfire card written");
            return true;

            err:
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("An error has occured while writing the card"));

                return false;
        }

        /// <summary>
        /// Reads the public file without authentication, then, only when the parent knows the read
        /// key, the secure file and every response record, passing each to the parent in that
        /// order.
        /// </summary>
        public override bool Read()
        {
            Logger.Debug("Reading the card...");

            uint aid = parentCard.DesfireAid;
            Logger.Debug("Selecting the application, AID={0:X06})", aid);

            long rc = desfire.SelectApplication(aid);
            if (rc != 0)
            {
                Logger.Debug("SelectApplication failed, rc={0})", rc);
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Failed to enter the card application"));

                return false;
            }

            // One buffer of 64 × 128 = 8192 bytes serves both data files; `actuallyRead` tells how
            // many bytes of it are valid and is passed to `AddContent`.
            byte[] content = new byte[PublicFileSize*128];
            uint actuallyRead = 0;

            rc = desfire.ReadData2(PublicFileId, 0, 0, ref content, ref actuallyRead);
            if (rc != 0)
            {
                Logger.Debug("ReadData (public file) failed, rc={0})", rc);
                goto err;
            }

            Logger.Debug("Public content={0}", BinConvert.ToHex(content, (int)actuallyRead));
            parentCard.AddContent(content, (int)actuallyRead);

            // Without a read key the read stops after the public file and still counts as a
            // success.
            byte[] readKey = parentCard.GetSecretKeyRead();
            if (readKey == null)
            {
                Logger.Debug("Don't know the read key, skipping secure file");
                goto endOfRead;
            }
            Logger.Debug("Authenticating with the read key");

            rc = desfire.AuthenticateAes(ReadKeyId, readKey);
            if (rc != 0)
            {
                Logger.Debug("AuthenticateAes (read key) failed, rc={0})", rc);
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Failed to get authenticated over the card application"));

                return false;
            }

            Logger.Debug("Authenticated with read key, retrieving the UID...");
            // The refreshed UID matters to the parent only when it later derives keys from it; a
            // failure here is reported but does not stop the read.
            GetCardUID();

            rc = desfire.ReadData2(SecureFileId, 0, 0, ref content, ref actuallyRead);
            if (rc != 0)
            {
                Logger.Debug("ReadData (secure file) failed, rc={0})", rc);
                goto err;
            }

            Logger.Debug("Secure content={0}", BinConvert.ToHex(content, (int)actuallyRead));
            parentCard.AddContent(content, (int)actuallyRead);

            uint index = 0;

            // Reads one record per call from index 0 upward; any non-zero return code, including
            // going past the last stored record, ends the loop, and the read still returns true.
            while (true)
            {               
                content = new byte[ResponseFileRecordSize];

                rc = desfire.ReadRecords2(ResponseFileId, index, 1, ResponseFileRecordSize, ref content, ref actuallyRead);
                if (rc != 0)
                {
                    break;
                }

                Logger.Debug("Response{0}={1}", index, BinConvert.ToHex(content, (int)actuallyRead));
                index++;

                // The whole 64-byte record buffer is passed to `AddResponse`, not trimmed to
                // `actuallyRead`.
                parentCard.AddResponse(content);

            }

            endOfRead:
            Logger.Debug("Desfire card read");
            return true;

            err:
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("An error has occured while reading the card"));

                return false;
        }

        /// <summary>
        /// Static probe: a card is taken as DESFire when it connects and accepts selection of the
        /// root application 0; no key is needed.
        /// </summary>
        public static bool Recognize(SCardChannel cardChannel)
        {
            if (!cardChannel.Connected)
            {
                if (!cardChannel.Connect())
                return false;
            }

            Desfire desfire = new Desfire(cardChannel, 1);
            long rc = desfire.SelectApplication(0);

            if (rc != 0)
                return false;

            return true;
        }
    }
}
