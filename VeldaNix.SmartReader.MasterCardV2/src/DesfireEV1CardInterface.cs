/*
 * Drives a DESFire EV1 card over a PC/SC channel on behalf of parentCard. The constructor takes
 * the UID and user memory size from the card. Format builds one application holding a 64-byte
 * public file, a 2048-byte secure file and a cyclic record file of responses. Write and Read then
 * move parentCard's content to and from those files under the application's AES keys. Erase and
 * Format first pass RootAuthenticate on the root application. Its AuthenticationState result picks
 * which master-key change follows. All commands share one Desfire session, so the selected
 * application and authentication carry from call to call.
 */
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using VeldaNix.PCSC.CardHelpers;
using VeldaNix.SmartReader.Config.Interactions;

namespace VeldaNix.SmartReader.MasterCardV2
{
    class DesfireEV1CardInterface : CardInterface
    {
        /// <summary>
        /// Operations in this class take the AID from parentCard.DesfireAid, not from this
        /// constant.
        /// </summary>
        public const uint DefaultAID = 0x4D4332;

        /// <summary>
        /// Key numbers inside the application: CreateApplication declares two AES keys, key 0 for
        /// writing and changing files and key 1 for reading the protected files.
        /// </summary>
        private const byte WriteKeyId = 0x00;
        private const byte ReadKeyId = 0x01;

        /// <summary>
        /// File layout of the application: public standard file 1 (64 bytes), secure standard file
        /// 2 (2048 bytes), and cyclic record file 3 of 10 records × 64 bytes.
        /// </summary>
        private const byte PublicFileId = 0x01;
        private const uint PublicFileSize = 64;
        private const byte SecureFileId = 0x02;
        private const uint SecureFileDefaultSize = 2048;
        private const byte ResponseFileId = 0x03;
        private const uint ResponseFileRecordSize = 64;
        private const uint ResponseFileDefaultRecordCount = 10;

        /// <summary>
        /// Holds the card session: the selected application and the current authentication persist
        /// between calls, which is why each public operation starts with its own SelectApplication.
        /// </summary>
        private Desfire desfire;

        public DesfireEV1CardInterface(SCardChannel cardChannel)
        {
            Logger.Debug("Instanciating a new Desfire card over the PC/SC channel");
            // The connection result is not checked here; a failed connect shows up as a null or
            // failing answer to the commands below.
            if (!cardChannel.Connected)
                cardChannel.Connect();

            // Create the Desfire object
            desfire = new Desfire(cardChannel, 0x01);

            // Retrieve the card UID from the PC/SC properties
            RAPDU apdu = cardChannel.Transmit(new CAPDU(0xFF, 0xCA, 0, 0, 0));

            // GET DATA (FF CA 00 00 00) is the PC/SC reader command returning the identifier seen
            // during anticollision; a null answer or any status other than 9000 leaves UID unset.
            if (apdu != null && apdu.SW == 0x9000)
            {
                byte[] uid = apdu.data.Bytes;
                Logger.Debug("Protocol ID=" + BinConvert.ToHex(uid));
                // Only a 7-byte identifier is kept as UID. Any other length leaves UID to
                // GetCardUID, which the code calls only after a successful authentication.
                if (uid.Length == 7)
                    UID = uid;
            }

            Desfire.DF_VERSION_INFO versionInfo = new Desfire.DF_VERSION_INFO();
            // A non-zero return from GetVersion leaves TotalCapacity unset.
            if (0 == desfire.GetVersion(ref versionInfo))
            {
                // bStorageSize is 2×n where 2^n is the storage size, specifically for the available user memory.
                // https://www.rambus.com/blogs/mifare-desfire-ev1-differences/#:~:text=NXP%20has%20introduced%20three%20significant,storage%20space%20available%20on%20chip
                int n = versionInfo.bSwStorageSize >> 1; // n contains (2xN)
                // Example: bSwStorageSize 0x18 (24) gives n = 12, then 1 << 12 = 4096 bytes.
                n = 1 << n; // n is now 2^N
                TotalCapacity = (uint)n;
            }
        }

        public override string GetDescription()
        {
            return "Desfire EV1";
        }

        /// <summary>
        /// Reads the UID over the authenticated session and stores it in UID. On failure UID keeps
        /// its previous value and an error is shown. Every caller ignores the return value.
        /// </summary>
        private bool GetCardUID()
        {
            byte[] uid;

            if (0 == desfire.GetCardUID(out uid))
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
        /// Treats the card as formatted when the application parentCard.DesfireAid can be selected
        /// and each configured key authenticates. A null read or write key skips that check, so
        /// with no keys configured, selecting the application is enough.
        /// </summary>
        public override bool IsFormatted()
        {
            Logger.Debug("Is the Desfire card formatted?");

            // Get an authentication with the stored key
            {
                long rc;
                uint aid = parentCard.DesfireAid;

                rc = desfire.SelectApplication(aid);
                if (rc != 0)
                {
                    Logger.Debug("Is the Desfire card formatted? -> NO (AID {0:X06} not found, rc={1})", aid, rc);
                    NotificationInteraction.Show(ENotificationType.Error, T._("The card is not formatted"));
                    return false;
                }

                // The read key is tried before the write key. Each successful authentication
                // replaces the previous one, so the session ends up under the last key tried.
                var readKey = parentCard.GetSecretKeyRead();
                if (readKey != null)
                {
                    Logger.Debug("Authenticating with the read key");
                    rc = desfire.AuthenticateAes(ReadKeyId, readKey);
                    if (rc != 0)
                    {
                        Logger.Debug("Is the Desfire card formatted? -> NO (authentication failed with read key, rc={0})", rc);
                        NotificationInteraction.Show(ENotificationType.Error, T._("The card doesn't have the expected authentication key"));
                        return false;
                    }
                }

                // The write key depends on both the AID and UID, so a wrong or unset UID makes
                // this authentication fail even on a correctly formatted card.
                var writeKey = parentCard.GetSecretKeyWrite(aid, UID);
                if (writeKey != null)
                {
                    Logger.Debug("Authenticating with the write key");

                    rc = desfire.AuthenticateAes(WriteKeyId, writeKey);
                    if (rc != 0)
                    {
                        Logger.Debug("Is the Desfire card formatted? -> NO (authentication failed with write key, rc={0})", rc);
                        NotificationInteraction.Show(ENotificationType.Error, T._("The card doesn't have the expected authentication key"));
                        return false;
                    }
                }

            }

            Logger.Debug("Is the Desfire card formatted? -> YES");
            return true;
        }

        /// <summary>
        /// Records which key RootAuthenticate succeeded with; Erase and Format use it to decide
        /// whether the master key must be changed after FormatPICC.
        /// </summary>
        enum AuthenticationState
        {
            None = 0,   // No authentication
            Null3DES,   // Zero-key authentication, DES/3DES variant
            NullAES,    // Zero-key authentication, AES variant
            ReadAES,    // Authenticated with read AES key  ( UNUSED! )
            WriteAES,   // Authenticated with write AES key
        };

        /// <summary>
        /// Selects the root application (AID 0) and tries the master key in three steps, stopping
        /// at the first success: the configured key derived from UID, NullKey16 in AES mode, then
        /// NullKey16 in ISO (DES/3DES) mode. Returns false with an error shown if none works,
        /// leaving state at None.
        /// </summary>
        private bool RootAuthenticate(out AuthenticationState state)
        {
            state = AuthenticationState.None;
            Logger.Debug("Root authentication...");

            long rc;

            rc = desfire.SelectApplication(0x000000);
            if (rc != 0)
            {
                Logger.Debug("Root authentication -> failed to select the root application, rc={0})", rc);
                NotificationInteraction.Show(ENotificationType.Error, T._("Card communication error"));
                return false;
            }

            // Try to authenticate with the actual root key
            var key = parentCard.GetSecretKeyWrite(0x000000, UID);
            // A null configured key skips straight to the transport-key attempts.
            if (key != null)
            {
                Logger.Debug("Authenticating with the root key");
                rc = desfire.AuthenticateAes(0x00, key);
                if (rc == 0)
                {
                    Logger.Debug("Root authentication -> OK with our key");
                    state = AuthenticationState.WriteAES;
                    return true;
                }
            }

            // Now try all zero key (AES version)
            rc = desfire.AuthenticateAes(0x00, NullKey16);
            if (rc == 0)
            {
                Logger.Debug("Root authentication -> OK with the transport key, AES mode");
                state = AuthenticationState.NullAES;

                // We are able to read the real card UID
                GetCardUID();
                return true;
            }

            // ... and finally zero key (3DES version)
            rc = desfire.AuthenticateIso(0x00, NullKey16);
            if (rc == 0)
            {
                Logger.Debug("Root authentication -> OK with the transport key, DES/3DES mode");
                state = AuthenticationState.Null3DES;

                // We are able to read the real card UID
                GetCardUID();
                return true;
            }

            Logger.Debug("Root authentication KO, key is unknown");
            NotificationInteraction.Show(ENotificationType.Error, T._("Card master key is unknown"));

            return false;
        }

        /// <summary>
        /// Has the same effects as a real root authentication: the root application stays selected
        /// and authenticated, and failures show a notification.
        /// </summary>
        public override bool IsErasable()
        {
            AuthenticationState state;

            bool result = RootAuthenticate(out state);

            Logger.Debug("Is the Desfire card erasable ? -> {0}", result ? "YES" : "NO");

            return result;
        }

        /// <summary>
        /// Authenticates at the root, wipes the card, authenticates again, then returns the master
        /// key to the transport key if it was still the configured key. A failure at any step stops
        /// there and returns false.
        /// </summary>
        public override bool Erase()
        {
            long rc;
            AuthenticationState state;

            if (!RootAuthenticate(out state))
                return false;

            Logger.Debug("Erasing the card...");

            // FormatPICC deletes every application and file on the card. The master key is handled
            // separately by the switch below.
            rc = desfire.FormatPICC();
            if (rc != 0)
            {
                Logger.Debug("FormatPICC failed, rc={0})", rc);
                NotificationInteraction.Show(ENotificationType.Error, T._("Failed to erase the card"));
                return false;
            }

            // Auth now needs the zero key (below)
            if (!RootAuthenticate(out state))
                return false;

            // Only WriteAES needs work: after a transport-key login, the master key is already the
            // transport key.
            switch (state)
            {
                case AuthenticationState.Null3DES:
                case AuthenticationState.NullAES:
                    break;

                case AuthenticationState.WriteAES:
                    // Key number 0x80 addresses master key 0 with the AES flag set, so the master
                    // key becomes NullKey16 as an AES key. A later RootAuthenticate then succeeds
                    // at its AES transport-key step.
                    rc = desfire.ChangeKeyAes(0x80, 0x00, NullKey16, null);
                    if (rc != 0)
                    {
                        Logger.Debug("ChangeKeyAes (master key) failed, rc={0})", rc);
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

        /// <summary>
        /// Same check as IsErasable: success depends only on authenticating at the root.
        /// </summary>
        public override bool IsFormattable()
        {
            AuthenticationState state;

            bool result = RootAuthenticate(out state);

            Logger.Debug("Is the Desfire card formattable ? -> {0}", result ? "YES" : "NO");

            return result;
        }

        /// <summary>
        /// Sequence: root login, FormatPICC, root login again, set the configured master key if
        /// needed, then create the application, set its keys and create its files. The order
        /// matters because each ChangeKeyAes and CreateXxx needs the authentication obtained just
        /// before it.
        /// </summary>
        public override bool Format()
        {
            AuthenticationState state;

            if (!RootAuthenticate(out state))
                return false;

            Logger.Debug("Formatting the card...");

            // Wiping first means CreateApplication below never meets an application that already
            // uses the same AID.
            long rc = desfire.FormatPICC();
            if (rc != 0)
            {
                Logger.Debug("FormatPICC failed, rc={0})", rc);
                NotificationInteraction.Show(ENotificationType.Error, T._("Failed to erase the card"));
                return false;
            }

            if (!RootAuthenticate(out state))
                return false;

            switch (state)
            {
                case AuthenticationState.Null3DES:
                case AuthenticationState.NullAES:
                    {
                        // Reached only when the master key is still the transport key. Changing
                        // key 0x80 makes the configured key the AES master key, and later
                        // RootAuthenticate calls succeed at their first step.
                        var key = parentCard.GetSecretKeyWrite(0x000000, UID);
                        Logger.Debug("Setting new master key");
                        rc = desfire.ChangeKeyAes(0x80, 0xA2, key, null);
                        if (rc != 0)
                        {
                            Logger.Debug("ChangeKeyAes (master key) failed, rc={0})", rc);
                            NotificationInteraction.Show(ENotificationType.Error, T._("Failed to set the new card master key"));
                            return false;
                        }
                    }
                    break;

                case AuthenticationState.WriteAES:
                    break;

                default:
                    NotificationInteraction.Show(ENotificationType.Error, T._("The state of the card is unknown"));
                    return false;
            }

            // We will work in an application
            uint aid = parentCard.DesfireAid;

            Logger.Debug("Creating the application and files, AID={0:X06})", aid);

            // 0x82 sets the AES flag (0x80) and a key count of 2, giving the application exactly
            // keys 0 and 1.
            rc = desfire.CreateApplication(aid, 0x03, 0x82);
            if (rc != 0)
            {
                Logger.Debug("CreateApplication failed, rc={0})", rc);
                goto bad;
            }
            rc = desfire.SelectApplication(aid);
            if (rc != 0)
            {
                Logger.Debug("SelectApplication failed, rc={0})", rc);
                goto bad;
            }
            // Keys of a newly created application start at the transport key, so key 0 is opened
            // with NullKey16.
            rc = desfire.AuthenticateAes(0x00, NullKey16);
            if (rc != 0)
            {
                Logger.Debug("AuthenticateAes (transport key) failed, rc={0})", rc);
                goto bad;
            }
            {
                var key = parentCard.GetSecretKeyRead();
                Logger.Debug("Setting new read key");
                // Key 1 is changed before key 0. Changing a key other than the one authenticated
                // requires its old value, here NullKey16, and changing key 0 ends the current
                // session.
                rc = desfire.ChangeKeyAes(0x01, 0x00, key, NullKey16);
                if (rc != 0)
                {
                    Logger.Debug("ChangeKeyAes (read key) failed, rc={0})", rc);
                    goto bad;
                }
            }
            {
                var key = parentCard.GetSecretKeyWrite(aid, UID);
                // Key 0 is the authenticated key, so no old key is passed. Changing it ends the
                // session, so the code authenticates again with the new key before creating files.
                rc = desfire.ChangeKeyAes(0x00, 0x00, key, null);
                if (rc != 0)
                {
                    Logger.Debug("ChangeKeyAes (write key) failed, rc={0})", rc);
                    goto bad;
                }
                Logger.Debug("Setting new write key");

                rc = desfire.AuthenticateAes(0x00, key);
                if (rc != 0)
                {
                    Logger.Debug("AuthenticateAes (write key) failed, rc={0})", rc);
                    goto bad;
                }
            }
            // Access rights 0xE000: the read nibble is 0xE (free access), and write, read-write
            // and change need key 0. Read can therefore read this file without any authentication.
            // Communication mode 0x00 is plain.
            rc = desfire.CreateStdDataFile(PublicFileId, 0x00, 0xE000, PublicFileSize);
            if (rc != 0)
            {
                Logger.Debug("Create public file failed, rc={0})", rc);
                goto bad;
            }
            // Access rights 0x1000: read needs key 1 and everything else needs key 0. Mode 0x03
            // encrypts the traffic, and Write must use the same mode.
            rc = desfire.CreateStdDataFile(SecureFileId, 0x03, 0x1000, SecureFileDefaultSize);
            if (rc != 0)
            {
                Logger.Debug("Create secure file failed, rc={0})", rc);
                goto bad;
            }
            // Access rights 0x1100: read and write need key 1, while read-write (clearing) and
            // change need key 0.
            rc = desfire.CreateCyclicRecordFile(ResponseFileId, 0x00, 0x1100, ResponseFileRecordSize, ResponseFileDefaultRecordCount);
            if (rc != 0)
            {
                Logger.Debug("Create response file failed, rc={0})", rc);
                goto bad;
            }

            Logger.Debug("Desfire card formatted");

            return true;

        // Single failure exit for every step after the master-key change. The card may be left
        // with the new master key and a partly built application.
        bad:
            NotificationInteraction.Show(ENotificationType.Error, T._("An error has occured while formatting the card"));
            return false;
        }

        /// <summary>
        /// 16-byte transport key used in every authentication and ChangeKeyAes call that names it.
        /// It is static and shared by all instances, so its contents must not be modified.
        /// </summary>
        private static byte[] NullKey16 = new byte[16];

        /// <summary>
        /// Returns true without touching the card; real write errors appear only in Write.
        /// </summary>
        public override bool IsWritable()
        {
            return true;
        }

        /// <summary>
        /// Selects the application, authenticates with key 0, writes both standard files, clears
        /// the response records, then commits. Any failure after authentication shows one shared
        /// error message.
        /// </summary>
        public override bool Write()
        {
            Logger.Debug("Writing the card...");

            long rc;
            uint aid = parentCard.DesfireAid;

            Logger.Debug("Selecting the application, AID={0:X06})", aid);
            rc = desfire.SelectApplication(aid);
            if (rc != 0)
            {
                Logger.Debug("SelectApplication failed, rc={0})", rc);
                NotificationInteraction.Show(ENotificationType.Error, T._("Failed to enter the card application"));
                return false;
            }
            {
                var key = parentCard.GetSecretKeyWrite(aid, UID);
                Logger.Debug("Authenticating with the write key");
                rc = desfire.AuthenticateAes(0x00, key);
                if (rc != 0)
                {
                    Logger.Debug("AuthenticateAes (write key) failed, rc={0})", rc);
                    NotificationInteraction.Show(ENotificationType.Error, T._("Failed to get authenticated over the card application"));
                    return false;
                }
            }
            {
                var content = parentCard.PublicContent;
                Logger.Debug("Public content={0}", BinConvert.ToHex(content));
                // Plain mode, offset 0. The length comes from the content, so content longer than
                // PublicFileSize is rejected by the card.
                rc = desfire.WriteData(PublicFileId, 0, 0, (uint)content.Length, content);
                if (rc != 0)
                {
                    Logger.Debug("WriteData (public file) failed, rc={0})", rc);
                    goto bad;
                }
            }
            {
                var content = parentCard.SecureContent;
                Logger.Debug("Secure content={0}", BinConvert.ToHex(content));
                // Mode 0x03 matches the enciphered setting the secure file was created with.
                rc = desfire.WriteData(SecureFileId, 0x03, 0, (uint)content.Length, content);
                if (rc != 0)
                {
                    Logger.Debug("WriteData (secure file) failed, rc={0})", rc);
                    goto bad;
                }
            }
            // ClearRecordFile on a record file takes effect only after CommitTransaction. Without
            // the commit, responses from earlier use would remain on the card.
            rc = desfire.ClearRecordFile(ResponseFileId);
            if (rc != 0)
            {
                Logger.Debug("ClearRecordFile (response file) failed, rc={0})", rc);
                goto bad;
            }
            rc = desfire.CommitTransaction();
            if (rc != 0)
            {
                Logger.Debug("CommitTransaction failed, rc={0})", rc);
                goto bad;
            }

            Logger.Debug("Desfire card written");

            return true;

        bad:
            NotificationInteraction.Show(ENotificationType.Error, T._("An error has occured while writing the card"));
            return false;
        }

        /// <summary>
        /// Reads the public file without authentication. With a read key it authenticates as key 1,
        /// refreshes UID, reads the secure file, then collects response records. Without a read
        /// key, only the public content is returned.
        /// </summary>
        public override bool Read()
        {
            Logger.Debug("Reading the card...");

            long rc;
            uint aid = parentCard.DesfireAid;

            Logger.Debug("Selecting the application, AID={0:X06})", aid);
            rc = desfire.SelectApplication(aid);
            if (rc != 0)
            {
                Logger.Debug("SelectApplication failed, rc={0})", rc);
                NotificationInteraction.Show(ENotificationType.Error, T._("Failed to enter the card application"));
                return false;
            }
            // An 8 KiB buffer, larger than any file Format creates, is reused for both standard
            // files.
            byte[] data = new byte[8 * 1024];
            uint length = 0;
            {
                // Offset 0 and length 0 ask for the whole file; length comes back by reference and
                // bounds what is logged and added.
                rc = desfire.ReadData2(PublicFileId, 0, 0, ref data, ref length);
                if (rc != 0)
                {
                    Logger.Debug("ReadData (public file) failed, rc={0})", rc);
                    goto bad;
                }
                Logger.Debug("Public content={0}", BinConvert.ToHex(data, (int)length));
                parentCard.AddContent(data, (int)length);
            }

            var key = parentCard.GetSecretKeyRead();
            if (key == null)
            {
                Logger.Debug("Don't know the read key, skipping secure file");
            }
            else
            {
                Logger.Debug("Authenticating with the read key");
                rc = desfire.AuthenticateAes(0x01, key);
                if (rc != 0)
                {
                    Logger.Debug("AuthenticateAes (read key) failed, rc={0})", rc);
                    NotificationInteraction.Show(ENotificationType.Error, T._("Failed to get authenticated over the card application"));
                    return false;
                }

                Logger.Debug("Authenticated with read key, retrieving the UID...");
                // Authenticating as key 1 lets the card return its UID.
                GetCardUID();

                {
                    // Reads into the same buffer as the public file. The public bytes were already
                    // handed to AddContent with their own length, and length is overwritten here.
                    rc = desfire.ReadData2(SecureFileId, 0, 0, ref data, ref length);
                    if (rc != 0)
                    {
                        Logger.Debug("ReadData (secure file) failed, rc={0})", rc);
                        goto bad;
                    }
                    Logger.Debug("Secure content={0}", BinConvert.ToHex(data, (int)length));
                    parentCard.AddContent(data, (int)length);
                }
                {
                    uint n = 0;
                    // Reads one record at a time from index 0 upward. Any non-zero return,
                    // including running past the last record, ends the loop without an error.
                    while (true)
                    {
                        uint count = 0;
                        // A fresh 64-byte buffer per record means a later read never overwrites an
                        // array already passed to AddResponse.
                        data = new byte[64];
                        rc = desfire.ReadRecords2(ResponseFileId, n, 1, ResponseFileRecordSize, ref data, ref count);
                        if (rc != 0)
                            break;
                        Logger.Debug("Response{0}={1}", n, BinConvert.ToHex(data, (int)count));
                        n++;
                        parentCard.AddResponse(data);
                    }
                }
            }

            Logger.Debug("Desfire card read");

            return true;

        bad:
            NotificationInteraction.Show(ENotificationType.Error, T._("An error has occured while reading the card"));
            return false;
        }

        /// <summary>
        /// Returns true only if the card answers selecting the root application (AID 0) with
        /// success, that is, if it accepts DESFire native commands.
        /// </summary>
        public static bool Recognize(SCardChannel cardChannel)
        {
            if (!cardChannel.Connected)
            {
                if (!cardChannel.Connect())
                    return false;
            }

            Desfire Desfire = new Desfire(cardChannel, 0x01);

            return 0 == Desfire.SelectApplication(0);
        }
    }
}
