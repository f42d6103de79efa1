/*
 * Handles NFC Forum Type 2 tags (MIFARE Ultralight family) read through PC/SC for the parent
 * MasterCardV2 object, storing the parent's content as one NDEF external record of type
 * `UrnTypeString`. The constructor reads the 16-byte header, pages 0 to 3, and the checks read its
 * bytes 12–15, the capability container. `IsFormatted` derives `TotalCapacity` from that header,
 * and `Write`, `Read` and `Erase` depend on it. The raw transfers are virtual so the I2C subclass
 * can change the addressing. Failures post a translated error to `parentCard.interactions` when
 * that is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using VeldaNix.PCSC;
using VeldaNix.PCSC.CardHelpers;
using VeldaNix.LibCs;
using VeldaNix.NfcForum.Tags;
using VeldaNix.NfcForum.Ndef;

namespace VeldaNix.SmartReader.MasterCardV2
{
    class TagType2 : Card
    {
        public const string UrnTypeString = "urn:com.veldanix:masterv2";
        
        protected MasterCardV2 parentCard;
        /// <summary>
        /// Stays null when the subclass builds through the protected constructor; the methods that
        /// use it directly are overridden or avoid it there.
        /// </summary>
        MifareUltraLight mifareUlCard;
        protected byte[] tagHeader;

        protected TagType2()
        {
        }

        public TagType2(MasterCardV2 parentCard, SCardChannel cardChannel)
        {
            // Reads the UID with the reader's Get Data command, then pages 0–3 as the header; if
            // the header read fails, `tagHeader` stays null and every later check returns false.
            this.UseFakeNonce = true;

            Logger.Debug("Instanciating a new TagType2 card over the PC/SC channel");

            this.parentCard = parentCard;

            if (!cardChannel.Connected)
            {
                cardChannel.Connect();
            }
            
            mifareUlCard = new MifareUltraLight(cardChannel);

            // Read the ID out of the PC/SC specific "Get Data" command
            RAPDU response = cardChannel.Transmit(new CAPDU(
                0xFF,
                0xCA, // Reads the ID
                0x00, 0x00, 0x00 // for target card
            ));
            if ((response != null) && (response.SW == 0x9000))
            {
                byte[] uid = response.data.Bytes;
                Logger.Debug("Protocol ID=" + BinConvert.ToHex(uid));

                UID = uid;
            }

            tagHeader = mifareUlCard.Read16(0);
            if (tagHeader == null)
            {
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("Failed to read the card header"));

                return;
            }
            Logger.Debug("Tag header=" + BinConvert.ToHex(tagHeader));
        }

        /// <summary>
        /// Requires bytes 12 and 13 of the header to be 0xE1 and 0x10 and sets `TotalCapacity` to
        /// byte 14 × 8, e.g. 0x6D = 109 gives 872 bytes.
        /// </summary>
        public override bool IsFormatted()
        {
            if (tagHeader == null)
                return false;

            if ((tagHeader[12] != 0xE1)
                ||
                (tagHeader[13] != 0x10))
            {
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The card is not formatted according to NFC Forum specifications"));

                return false;
            }

            TotalCapacity = (uint)(tagHeader[14] * 8);

            return true;
        }

        public override bool IsErasable()
        {
            // `IsFormatted` runs first, so it also sets `TotalCapacity` for `Erase`.
            return IsFormatted() && IsWritable();
        }

        /// <summary>
        /// Zeroes 4-byte pages from page 4 until `TotalCapacity` bytes are covered, e.g. 872 bytes
        /// is pages 4 to 221; without a reader-side card, the whole span is zeroed through
        /// `RawWrite` instead.
        /// </summary>
        public override bool Erase()
        {
            if (mifareUlCard == null)
                return RawWrite(new byte[TotalCapacity]);

            int j = 0x04;
            int k = 0;

            byte[] buf4 = new byte[4];

            while (j <= 0xFF && k < TotalCapacity)
            {
                if (!mifareUlCard.Write4((byte)j, buf4))
                {
                    Logger.Debug("Failed to erase the card at address " + j);
                    if (parentCard.interactions != null)
                        parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("An error has occured while erasing the card"));

                    return false;
                }

                j++;
                k += 4;
            }

            return true;
        }



        /// <summary>
        /// Accepts only a header whose bytes 12–15 are all zero; any non-zero byte there means the
        /// header has already been written.
        /// </summary>
        public override bool IsFormattable()
        {
            if (tagHeader == null)
                return false;

            /* Blank cards always have this area blank... */
            if (
                    (tagHeader[12] != 0x00) ||
                    (tagHeader[13] != 0x00) ||
                    (tagHeader[14] != 0x00) ||
                    (tagHeader[15] != 0x00)
                )
            {
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The card does not contain a valid header, but the header bytes have already been set"));

                return false;
            }
                
            return true;
        }

        /// <summary>
        /// Writes 0xE1, 0x10, 0x6D, 0x00 into page 3 (header bytes 12–15), i.e. 0x6D × 8 = 872
        /// bytes of capacity as `IsFormatted` computes it.
        /// </summary>
        public override bool Format()
        {
            if (tagHeader == null)
                return false;

            tagHeader[12] = 0xE1;
            tagHeader[13] = 0x10;
            tagHeader[14] = 0x6D;
            tagHeader[15] = 0x00;

            if (!mifareUlCard.Write4(3, tagHeader, 12))
            {
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("An error has occured while formatting the card"));

                return false;
            }

            return true;
        }


        /// <summary>
        /// Byte 15 of the header must be zero; any other value is reported as write protection.
        /// </summary>
        public override bool IsWritable()
        {
            if (tagHeader == null)
                return false;

            if (tagHeader[15] != 0)
            {
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The card is write-protected"));
                
                return false;
            }

            return true;
        }

        /// <summary>
        /// Copies 4 bytes per page from page 4 upward, so `data.Length` is expected to be a
        /// multiple of 4; `Write` passes `TotalCapacity` bytes, which is a multiple of 8.
        /// </summary>
        protected virtual bool RawWrite(byte[] data)
        {
            int j = 4;
            int k = 0;

            while (j <= 0xFF && k < data.Length)
            {
                byte[] buf4 = new byte[4];
                Array.Copy(data, k, buf4, 0, 4);

                if (!mifareUlCard.Write4((byte)j, buf4))
                {
                    Logger.Debug("Failed to write the card at address " + j);
                    if (parentCard.interactions != null)
                        parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("An error has occured while writing the card"));

                    return false;
                }

                j++;
                k += 4;
            }

            return true;
        }

        public override bool Write()
        {
            // Builds an NDEF message TLV (type 0x03) around one external record holding
            // `parentCard.Content`, followed by a terminator TLV (0xFE).
            List<NfcTlv> tlvs = new List<NfcTlv>();

            // Writes a single RTD_EXTERNAL record containing the content            
            NdefObject ndef = new Rtd(
                NdefObject.TNF_EXTERNAL,
                UrnTypeString,
                null,
                parentCard.Content
            );

            // TLV for an NDEF message
            tlvs.Add(new NfcTlv(0x03, ndef.GetBytes()));

            // TLV Terminator
            tlvs.Add(new NfcTlv(0xFE, null));

            CardBuffer nfcData = new CardBuffer();
            for (int i = 0; i < tlvs.Count; i++)
            {
                nfcData.Append(tlvs[i].Serialize());
            }

            // `TotalCapacity` is 0 until `IsFormatted` has set it, so before that any content is
            // rejected here.
            if (nfcData.Length > TotalCapacity)
            {
                Logger.Debug("The content does not fit in the card");
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The content is too large for the card"));

                return false;
            }

            // The TLVs are padded to TotalCapacity, so Write needs IsFormatted to have run
            // before it.
            return RawWrite(nfcData.GetBytes(0, TotalCapacity));
        }

        /// <summary>
        /// Each `Read16` returns four 4-byte pages, hence the step of 4 pages; bytes past `length`
        /// in the last block are dropped.
        /// </summary>
        public virtual byte[] RawRead(uint length)
        {
            int j = 4;
            int k = 0;
            byte[] buf = new byte[length];

            while (j <= 0xFF && k < buf.Length)
            {
                Logger.Debug("Read@" + j);
                byte[] buf16 = mifareUlCard.Read16((byte)j);
                if (buf16 == null)
                {
                    Logger.Debug("Failed to read the card at address " + j);
                    if (parentCard.interactions != null)
                        parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("An error has occured while reading the card"));

                    return null;
                }

                for (int i = 0; i < 16; i++)
                {
                    if (k < buf.Length)
                        buf[k++] = buf16[i];
                }

                j += 4;
            }

            return buf;
        }

        /// <summary>
        /// Reads `TotalCapacity` bytes, extracts the NDEF message from the TLVs, and passes the
        /// payload of every external record whose type equals `UrnTypeString` to the parent; other
        /// records are ignored.
        /// </summary>
        public override bool Read()
        {
            bool found = false;

            byte[] readData = RawRead(TotalCapacity);
            if (readData == null)
                return false;

            byte[] nfcData;
            if (!NfcTagType2.ParseUserData(readData, out nfcData) || nfcData == null)
            {
                Logger.Debug("No valid NDEF message in the tag");
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The card does not contain any NFC Forum message"));

                return false;
            }

            NdefObject[] ndefs = NdefObject.Parse(nfcData);
            foreach (NdefObject ndef in ndefs)
            {

            if (ndef.TNF == NdefObject.TNF_EXTERNAL && ndef.TYPE == UrnTypeString)
                {
                    parentCard.AddContent(ndef.PAYLOAD);
                    found = true;
                }
            }

            // A valid NDEF message with none of our records counts as a failure.
            if (!found)
            {
                Logger.Debug("Not our NDEF message in the tag");
                if (parentCard.interactions != null)
                    parentCard.interactions.SetMessage(InteractionType.Error, Translation.T("The card does not contain any data"));

                return false;
            }

            return true;
        }

        /// <summary>
        /// Static probe: a card counts as Type 2 when it connects and reading 16 bytes from page 0
        /// succeeds.
        /// </summary>
        public static bool Recognize(SCardChannel cardChannel)
        {
            if (!cardChannel.Connected)
            {
                if (!cardChannel.Connect())
                return false;
            }

            MifareUltraLight mifareUlCard = new MifareUltraLight(cardChannel);
            byte[] uid = mifareUlCard.Read16(0);
            if (uid == null)
                return false;

            return true;
        }
    }

}
