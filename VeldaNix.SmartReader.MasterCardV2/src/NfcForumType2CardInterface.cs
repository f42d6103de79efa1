/*
 * Stores parentCard's content as one NDEF record on an NFC Forum Type 2 tag and reads it back. The
 * constructor reads pages 0–3 into tagHeader; bytes 12–15 of it are the capability container.
 * IsFormatted validates that container and sets TotalCapacity from it. Erase, Write and Read all
 * use TotalCapacity, so IsFormatted must run first. Format writes a new container when the tag has
 * none. Write builds NDEF and terminator TLVs and writes them from page 4 on. Read takes the same
 * area back, parses the TLVs and keeps payloads whose record type is UrnTypeString.
 */
using System.Collections.Generic;
using System.Linq;
using VeldaNix.LibCs;
using VeldaNix.NfcForum.Ndef;
using VeldaNix.NfcForum.Tags;
using VeldaNix.NfcForum.Tags.Generic;
using VeldaNix.PCSC;
using VeldaNix.PCSC.CardHelpers.Mifare;
using VeldaNix.SmartReader.Config.Interactions;

namespace VeldaNix.SmartReader.MasterCardV2
{
    public class NfcForumType2CardInterface : CardInterface
    {
        /// <summary>
        /// Record type written by Write and the only one Read accepts.
        /// </summary>
        public const string UrnTypeString = "urn:com.veldanix:masterv2";

        private MifareUltraLight mifareUlCard;
        /// <summary>
        /// The 16 bytes of pages 0–3 read at construction. Format changes bytes 12–15 in place, and
        /// every later check reads this copy, not the card.
        /// </summary>
        protected byte[] tagHeader;

        /// <summary>
        /// Does no card I/O and leaves both fields null. mifareUlCard is private, so a derived
        /// class must override every method that touches the card.
        /// </summary>
        protected NfcForumType2CardInterface()
        {
        }

        public NfcForumType2CardInterface(SCardChannel cardChannel)
        {
            UseFakeNonce = true;

            Logger.Debug("Instanciating a new TagType2 card over the PC/SC channel");

            if (!cardChannel.Connected)
                cardChannel.Connect();

            // Create the Type2 Tag object
            mifareUlCard = new MifareUltraLight(cardChannel);

            // Retrieve the card UID from the PC/SC properties
            RAPDU apdu = cardChannel.Transmit(new CAPDU(0xFF, 0xCA, 0, 0, 0));

            if (apdu != null && apdu.SW == 0x9000)
            {
                byte[] uid = apdu.data.Bytes;
                Logger.Debug("Protocol ID=" + BinConvert.ToHex(uid));
                UID = uid;
            }

            // A null header leaves tagHeader null; each later method checks for this and reports
            // an internal error.
            tagHeader = mifareUlCard.Read16(0);
            if (tagHeader == null)
            {
                NotificationInteraction.Show(ENotificationType.Error, T._("Failed to read the card header"));
                return;
            }

            Logger.Debug("Tag header=" + BinConvert.ToHex(tagHeader));
        }

        public override string GetDescription()
        {
            return "NFC Forum Type 2 Tag";
        }

        public override bool IsFormatted()
        {
            if (tagHeader == null)
            {
                NotificationInteraction.Show(ENotificationType.Error, T._("Internal error"));
                return false;
            }

            // Capability container byte 0 must be 0xE1 (NDEF magic number) and byte 1 must be 0x10
            // (mapping version 1.0).
            if (tagHeader[12] != 0xE1 || tagHeader[13] != 0x10)
            {
                NotificationInteraction.Show(ENotificationType.Error,
                    T._("The card is not formatted according to NFC Forum specifications"));
                return false;
            }

            // Byte 2 gives the data area size in units of 8 bytes: 0x6D (109) gives 872 bytes.
            // This is the only place TotalCapacity is set in this class.
            TotalCapacity = (uint)(8 * tagHeader[14]);

            return true;
        }

        public override bool IsErasable()
        {
            return IsFormatted() && IsWritable();
        }

        public override bool Erase()
        {
            int block = 0x04;
            int count = 0;
            byte[] zeroes = new byte[4];

            // Writes zeroed 4-byte pages from page 4 until TotalCapacity bytes are covered or page
            // 0xFF is reached. Example: 872 bytes clears 218 pages, 4 through 221.
            while (block <= 0xFF && count < TotalCapacity)
            {
                if (!mifareUlCard.Write4((byte)block, zeroes))
                {
                    Logger.Debug("Failed to erase the card at address " + block);
                    NotificationInteraction.Show(ENotificationType.Error, T._("An error has occured while erasing the card"));
                    return false;
                }

                block++;
                count += 4;
            }

            return true;
        }

        public override bool IsFormattable()
        {
            if (tagHeader == null)
            {
                NotificationInteraction.Show(ENotificationType.Error, T._("Internal error"));
                return false;
            }

            // Formatting is allowed only when all four container bytes are still zero.
            if (tagHeader[12] != 0 || tagHeader[13] != 0 || tagHeader[14] != 0 || tagHeader[15] != 0)
            {
                NotificationInteraction.Show(ENotificationType.Error,
                    T._("The card does not contain a valid header, but the header bytes have already been set"));
                return false;
            }

            // The card *is* formattable :D
            return true;
        }

        public override bool Format()
        {
            if (tagHeader == null)
            {
                NotificationInteraction.Show(ENotificationType.Error, T._("Internal error"));
                return false;
            }

            tagHeader[12] = 0xE1;
            tagHeader[13] = 0x10;
            // 0x6D declares a data area of 109 × 8 = 872 bytes. Because tagHeader is changed in
            // place, a later IsFormatted sets TotalCapacity to 872 without reading the tag again.
            tagHeader[14] = 0x6D;
            tagHeader[15] = 0x00; // Read + write allowed

            // Writes the 4 bytes from tagHeader offset 12 to page 3, where the capability
            // container sits.
            if (!mifareUlCard.Write4(3, tagHeader, 12))
            {
                NotificationInteraction.Show(ENotificationType.Error, T._("An error has occured while formatting the card"));
                return false;
            }

            return true;
        }

        public override bool IsWritable()
        {
            if (tagHeader == null)
            {
                NotificationInteraction.Show(ENotificationType.Error, T._("Internal error"));
                return false;
            }

            // Capability container byte 3 holds the access conditions; any non-zero value is
            // treated as write-protected.
            if (tagHeader[15] != 0x00)
            {
                NotificationInteraction.Show(ENotificationType.Error, T._("The card is write-protected"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes data four bytes per page from page 4. Each step copies exactly four bytes, so
        /// data.Length must be a multiple of 4.
        /// </summary>
        protected virtual bool RawWrite(byte[] data)
        {
            int block = 0x04;
            int index = 0;

            while (block <= 0xFF && index < data.Length)
            {
                byte[] subData = new byte[4];
                System.Array.Copy(data, index, subData, 0, 4);
                if (!mifareUlCard.Write4((byte)block, subData))
                {
                    Logger.Debug("Failed to write the card at address " + block);
                    NotificationInteraction.Show(ENotificationType.Error, T._("An error has occured while writing the card"));
                    return false;
                }

                block++;
                index += 4;
            }

            return true;
        }

        public override bool Write()
        {
            List<NfcTlv> tags = new List<NfcTlv>();
            // A single record with an empty ID and parentCard.Content as payload. MB and ME are
            // both set because it is both the first and the last record of the message.
            NdefObject obj = new Rtd(NdefObject.NdefTypeNameAndFormat.URI, UrnTypeString, "", parentCard.Content);
            obj.MB = true;
            obj.ME = true;
            tags.Add(new NfcTlv(NfcTlv.TYPE_NDEF, obj.Serialize()));
            // The terminator TLV marks the end of the TLV area so a reader stops parsing there.
            tags.Add(new NfcTlv(NfcTlv.TYPE_TERMINATOR_TLV, null));

            CardBuffer buffer = new CardBuffer();

            for (int n = 0; n < tags.Count; n++)
                buffer.Append(tags[n].Serialize());

            // Rejects content whose serialized TLVs exceed the data area; a TotalCapacity never
            // set by IsFormatted fails this check for any non-empty content.
            if (buffer.Length > TotalCapacity)
            {
                NotificationInteraction.Show(ENotificationType.Error, T._("The content is too large for the card"));
                return false;
            }

            // Asks for exactly TotalCapacity bytes. As a multiple of 8, this meets RawWrite's
            // multiple-of-4 rule.
            return RawWrite(buffer.GetBytes(0, TotalCapacity));
        }

        /// <summary>
        /// Each Read16 returns four pages (16 bytes), so the page number advances by 4 and only the
        /// bytes still needed are copied. Example: length 872 takes 55 reads, the last supplying 8
        /// bytes. Returns null on any failed read.
        /// </summary>
        public virtual byte[] RawRead(uint length)
        {
            int block = 0x04;
            int index = 0;
            byte[] data = new byte[length];

            while (block <= 0xFF && index < data.Length)
            {
                Logger.Debug("Read@" + block);
                byte[] subData = mifareUlCard.Read16((byte)block);
                if (subData == null)
                {
                    Logger.Debug("Failed to read the card at address " + block);
                    NotificationInteraction.Show(ENotificationType.Error, T._("An error has occured while reading the card"));
                    return null;
                }

                block += 4;

                for (int i = 0; i < 16 && index < data.Length; i++)
                {
                    data[index++] = subData[i];
                }
            }

            return data;
        }

        public override bool Read()
        {
            bool found = false;

            byte[] fileData = RawRead(TotalCapacity);
            byte[] messageData;

            if (fileData == null)
                return false;

            // ParseUserData walks the TLVs and extracts the NDEF message. A false result or a null
            // message means no NDEF TLV was found.
            if (!NfcTag.ParseUserData(fileData, out messageData) || messageData == null)
            {
                Logger.Debug("No valid NDEF message in the tag");
                NotificationInteraction.Show(ENotificationType.Error, T._("The card does not contain any NFC Forum message"));
                return false;
            }

            NdefObject[] objects = NdefObject.Deserialize(messageData, false);

            foreach (var obj in objects)
            {
                // Every matching record adds its payload, so a tag with several such records gives
                // parentCard several contents.
                if (obj.Is(NdefObject.NdefTypeNameAndFormat.URI, UrnTypeString))
                {
                    parentCard.AddContent(obj.PAYLOAD);
                    found = true;
                }
            }

            if (!found)
            {
                Logger.Debug("Not our NDEF message in the tag");
                NotificationInteraction.Show(ENotificationType.Error, T._("The card does not contain any data"));
                return false;
            }

            return true;
        }

        public static bool Recognize(SCardChannel cardChannel)
        {
            if (!cardChannel.Connected)
            {
                if (!cardChannel.Connect())
                    return false;
            }

            MifareUltraLight mifareUlCard = new MifareUltraLight(cardChannel);

            // Any tag that answers a read of pages 0–3 is accepted.
            return null != mifareUlCard.Read16(0);
        }
    }
}
