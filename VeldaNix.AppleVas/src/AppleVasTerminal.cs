/*
 * Reads value-added-service data over a contactless card channel. After the licence checks pass,
 * it selects the phone's OSE.VAS.01 application and parses that reply. It then sends one get-data
 * command per configured merchant, stopping at the first that returns a pass message, which
 * AppleVasData.Create decrypts with that merchant's keys. Static helpers build every command and
 * parse every response, so callers can drive each exchange themselves; the instance methods add
 * transmission, logging and error mapping. The merchant list in terminalConfig is shared state:
 * its order sets query order and which merchants get the 0x80 capability bit. Two static
 * self-tests run the parsing and decryption chain on fixed sample responses.
 */
using System.Collections.Generic;
using VeldaNix.LibCs;
using VeldaNix.PCSC;

namespace VeldaNix.AppleVas
{
    public class AppleVasTerminal
    {
        /// <summary>
        /// Starts as an empty default configuration that the merchant-based constructors and
        /// AddConfig append to. The order of its Merchants list matters in two places:
        /// DoTransaction queries merchants in that order, and CreateGetVasDataCommand sets the 0x80
        /// capability bit for every merchant that is not last in it.
        /// </summary>
        private AppleVasTerminalConfig terminalConfig = new AppleVasTerminalConfig();

        public AppleVasTerminal()
        {
        }

        /// <summary>
        /// Replaces the default configuration outright with the caller's object, so later AddConfig
        /// calls change that shared object.
        /// </summary>
        public AppleVasTerminal(AppleVasTerminalConfig terminalConfig)
        {
            this.terminalConfig = terminalConfig;
        }

        /// <summary>
        /// Keeps the default terminal settings and registers a single merchant.
        /// </summary>
        public AppleVasTerminal(AppleVasConfig merchantConfig)
        {
            terminalConfig.Merchants.Add(merchantConfig);
        }

        /// <summary>
        /// Appends the given merchants in list order, which becomes the order DoTransaction queries
        /// them in.
        /// </summary>
        public AppleVasTerminal(List<AppleVasConfig> merchantConfigs)
        {
            terminalConfig.Merchants.AddRange(merchantConfigs);
        }

        /// <summary>
        /// Appends to the end of the list. Adding a merchant changes which merchant is last, and so
        /// changes the capability bit sent for the merchant that used to be last.
        /// </summary>
        public void AddConfig(AppleVasConfig merchantConfig)
        {
            terminalConfig.Merchants.Add(merchantConfig);
        }

        /// <summary>
        /// Runs the licence checks in a fixed order, stopping at the first failure with its error
        /// code. The licence must be loaded, then active. Key ids or a device id are then fed to
        /// AppleVasLicense only when it asks for them, and Allowed() is called last. The feeding
        /// must come before Allowed(), since the final check can only see key ids added and a
        /// device id read over this card channel before it.
        /// </summary>
        bool VerifyLicense(ICardApduTransmitter cardChannel, out AppleVasError error)
        {
            Logger.Debug("Verifying the License...");
            if (!AppleVasLicense.Loaded())
            {
                Logger.Error("License not loaded");
                error = AppleVasError.LicenseMissing;
                return false;
            }
            if (!AppleVasLicense.Active())
            {
                Logger.Error("License not active");
                error = AppleVasError.LicenseNotActive;
                return false;
            }
            if (AppleVasLicense.NeedConstant())
            {
                Logger.Debug("The License use KeyIds");
                // Registers the key ids of every merchant, not only the merchant that will answer.
                // Merchants with a null PrivateKeyIds list are skipped.
                foreach (var merchantConfig in terminalConfig.Merchants)
                {
                    if (merchantConfig.PrivateKeyIds != null)
                        foreach (var keyId in merchantConfig.PrivateKeyIds)
                        {
                            Logger.Debug("Adding KeyId={0:X08} to the License", keyId);
                            AppleVasLicense.AddKeyId(keyId);
                        }
                }
            }
            if (AppleVasLicense.NeedDeviceId())
            {
                Logger.Debug("The License use DeviceIds");
                // Reading the device id is itself a card exchange, so a failed exchange is
                // reported as LicenseNotAllowed rather than as a communication error.
                if (!AppleVasLicense.ReadDeviceId(cardChannel))
                {
                    Logger.Error("Read device ID error");
                    error = AppleVasError.LicenseNotAllowed;
                    return false;
                }
            }
            if (!AppleVasLicense.Allowed())
            {
                Logger.Error("License not allowed");
                error = AppleVasError.LicenseNotAllowed;
                return false;
            }
            error = AppleVasError.Success;
            return true;
        }

        /// <summary>
        /// Convenience form that performs its own SELECT and discards the raw select response.
        /// </summary>
        public bool DoTransaction(ICardApduTransmitter cardChannel, out AppleVasData data, out AppleVasError error)
        {
            RAPDU selectOseResponse;
            return DoTransaction(cardChannel, out data, out error, out selectOseResponse, null);
        }

        /// <summary>
        /// Lets a caller reuse a select response it has already obtained, so no SELECT is sent. The
        /// licence is still verified and the supplied response is still parsed and checked.
        /// </summary>
        public bool DoTransaction(ICardApduTransmitter cardChannel, out AppleVasData data, out AppleVasError error, RAPDU selectOseResponseProvided)
        {
            RAPDU selectOseResponse;
            return DoTransaction(cardChannel, out data, out error, out selectOseResponse, selectOseResponseProvided);
        }

        /// <summary>
        /// Performs its own SELECT and hands the raw response back to the caller, even when the
        /// transaction then fails.
        /// </summary>
        public bool DoTransaction(ICardApduTransmitter cardChannel, out AppleVasData data, out AppleVasError error, out RAPDU selectOseResponse)
        {
            return DoTransaction(cardChannel, out data, out error, out selectOseResponse, null);
        }

        /// <summary>
        /// Runs the whole transaction: licence check, SELECT (unless supplied), select-response
        /// validation, then one get-data exchange per merchant in list order. It returns at the
        /// first merchant whose data decodes. Otherwise error keeps the value from the last
        /// merchant tried. The result can therefore be true with data null: for example, if the
        /// last merchant answers 9000 with an empty body, error is Success and nothing was read.
        /// </summary>
        bool DoTransaction(ICardApduTransmitter cardChannel, out AppleVasData data, out AppleVasError error, out RAPDU selectOseResponse, RAPDU selectOseResponseProvided)
        {
            data = null;
            selectOseResponse = null;
            if (!VerifyLicense(cardChannel, out error))
                return false;
            if (selectOseResponseProvided != null)
            {
                selectOseResponse = selectOseResponseProvided;
            }
            else
            {
                // A transport failure here returns without EmvRemoval, so no removal command is
                // sent on this path.
                if (!SelectOSE(cardChannel, out error, out selectOseResponse))
                    return false;
            }
            if (!ProcessSelectOSEResponse(selectOseResponse, out error))
                return false;
            foreach (var merchantConfig in terminalConfig.Merchants)
            {
                data = GetVasData(cardChannel, terminalConfig, merchantConfig, out error);
                if (data != null)
                {
                    // The removal command is sent only after successful data, or after failures
                    // other than WaitingForActivation.
                    EmvRemoval(cardChannel);
                    return true;
                }
            }

            // On WaitingForActivation (status word 6287 from the last merchant queried) the
            // removal command is withheld. This leaves the caller free to cycle the field, for
            // example with FieldReset, and retry.
            if (error == AppleVasError.WaitingForActivation)
            {
                Logger.Debug("Resetting the RF field for activation...");
            }
            else
            {
                EmvRemoval(cardChannel);
            }
            return (error == AppleVasError.Success);
        }

        /// <summary>
        /// Sends a reader-directed command (class FF) rather than a command to the phone. Its
        /// response is only logged, never checked.
        /// </summary>
        private void EmvRemoval(ICardApduTransmitter cardChannel)
        {
            var r = cardChannel.Transmit(new CAPDU(0xFF, 0xF1, 0x10, 0x04, 0x00));
            Logger.Debug("EMV Removal <- {0}", r.AsString());
        }

        /// <summary>
        /// Sends two reader-directed commands that differ only in P2 (00, then 01), separated by a
        /// pause. The pause length is in milliseconds, as Thread.Sleep expects, and blocks the
        /// calling thread for that time.
        /// </summary>
        public void FieldReset(ICardApduTransmitter cardChannel, int duration)
        {
            cardChannel.Transmit(new CAPDU(0xFF, 0xF1, 0x10, 0x00, 0x00));
            System.Threading.Thread.Sleep(duration);
            cardChannel.Transmit(new CAPDU(0xFF, 0xF1, 0x10, 0x01, 0x00));
        }

        /// <summary>
        /// ISO 7816 SELECT by name (P1 04) for the OSE.VAS.01 application, with Le 00 so the reply
        /// may carry its full data.
        /// </summary>
        public static CAPDU CreateSelectOSECommand()
        {
            return new CAPDU(0x00, 0xA4, 0x04, 0x00, "OSE.VAS.01", 0x00);
        }

        /// <summary>
        /// Validates the SELECT reply in two stages. First the status word is mapped to an error.
        /// Then the body is parsed as one outer TLV whose value holds the inner TLVs. Both a
        /// supported version and loyalty capability must be found, otherwise the transaction cannot
        /// go on.
        /// </summary>
        public static bool ProcessSelectOSEResponse(RAPDU response, out AppleVasError error)
        {
            if (response.SW != 0x9000)
            {
                Logger.Trace("\tSW={0:X04}", response.SW);
                switch (response.SW)
                {
                    // 6700 and 6A82 both count as the application not being present on the device.
                    case 0x6700:
                    case 0x6A82:
                        error = AppleVasError.NoVasApplication;
                        break;
                    case 0x6A80:
                        error = AppleVasError.DataMissing;
                        break;
                    case 0x6B00:
                        error = AppleVasError.WrongCommand;
                        break;
                    default:
                        error = AppleVasError.WrongResponseStatusWord;
                        break;
                }
                return false;
            }
            // The body must hold one outer TLV (the FCI template), whose value is then walked for
            // the inner tags; the outer tag itself is not checked.
            var a = Asn1Tlv.Unserialize(response.DataBytes);
            if (a == null)
            {
                Logger.Debug("\tResponse is not a valid FCI template");
                error = AppleVasError.WrongResponseData;
                return false;
            }

            bool versionSupported = false;
            bool loyaltyWorkaroundRequired = false;

            var d = a.V;
            // Each step parses one TLV from d and hands back the remainder in d, so the loop ends
            // when the remainder is empty or null. Unknown tags are logged and skipped.
            while (d != null && d.Length != 0)
            {
                a = Asn1Tlv.Unserialize(d, out d);
                if (a != null)
                {
                    switch (a.T_AsWord)
                    {
                        case 0x9F21:    // Version Number
                            if (a.L == 2)
                            {
                                Logger.Debug("\tVersionNumber={0}", a.V.ToHex());
                                // The two value bytes are read big-endian. For example, 01 00
                                // gives 0x0100, which is supported, while 00 FF gives 0x00FF,
                                // which is not. The flag is never cleared, so one acceptable
                                // version TLV is enough even if others follow.
                                var is_v100 = (ushort)((a.V[0] << 8) | a.V[1]);
                                if (is_v100 >= 0x100)
                                    versionSupported = true;
                            }
                            else
                            {
                                Logger.Debug("\tVersionNumber TLV has a bad length");
                            }
                            break;
                        case 0x9F24:    // Mobile Nonce
                            Logger.Debug("\tMobileNonce={0}", a.V.ToHex());
                            break;
                        case 0x9F23:    // Mobile Capabilities
                            if (a.L == 4)
                            {
                                Logger.Debug("\tMobileCapabilities={0}", a.V.ToHex());
                                // Only bits 2 and 3 of the last capability byte are tested. For
                                // example, 00 00 00 0D masks to 0x0C and sets the flag. 00 00 00
                                // 05 masks to 0x04, leaves the flag false and later fails with
                                // VasDisabled. 00 or 08 are logged as invalid and also leave it
                                // false.
                                switch (a.V[3] & 0x0C)
                                {
                                    case 0x04:
                                        Logger.Debug("\t\tLoyalty supported, skip Loyalty protocol");
                                        break;
                                    case 0x0C:
                                        Logger.Debug("\t\tLoyalty supported, proceed with Loyalty protocol");
                                        loyaltyWorkaroundRequired = true;
                                        break;
                                    default:
                                        Logger.Debug("\t\t(Invalid value)");
                                        break;
                                }
                            }
                            else
                            {
                                Logger.Debug("\tMobileCapabilities TLV has a bad length");
                            }
                            break;
                        default:
                            Logger.Debug("\tGot unknown TLV {0}", a.T.ToHex());
                            break;
                    }
                }
            }

            // The version check comes first, so a reply lacking both yields VasVersionConflict,
            // not VasDisabled.
            if (!versionSupported)
            {
                error = AppleVasError.VasVersionConflict;
                return false;
            }
            if (!loyaltyWorkaroundRequired)
            {
                error = AppleVasError.VasDisabled;
                return false;
            }

            error = AppleVasError.Success;
            return true;
        }

        /// <summary>
        /// Sends only the SELECT and checks that a status word could be present. The reply's
        /// content is left to ProcessSelectOSEResponse.
        /// </summary>
        public bool SelectOSE(ICardApduTransmitter cardChannel, out AppleVasError error, out RAPDU selectOseResponse)
        {
            Logger.Debug("AppleVAS:SelectOSE");

            selectOseResponse = null;
            var cmd = CreateSelectOSECommand();
            Logger.Debug("<" + cmd.AsString());
            var response = cardChannel.Transmit(cmd);
            // Assigned before the checks, so the caller receives the raw response even when it is
            // judged too short.
            selectOseResponse = response;
            if (response == null)
            {
                Logger.Trace("\tNo response");
                error = AppleVasError.Communication;
                return false;
            }
            Logger.Debug(">" + response.AsString());
            // A reply of fewer than two bytes cannot even hold SW1 SW2 and is treated as a
            // transport problem.
            if (response.Length < 2)
            {
                Logger.Debug("\tResponse is too short");
                error = AppleVasError.Communication;
                return false;
            }

            error = AppleVasError.Success;
            return true;
        }

        /// <summary>
        /// Same exchange and validation as the overload below, but every error code is discarded
        /// and only success or failure is reported.
        /// </summary>
        public bool SelectOSE(ICardApduTransmitter cardChannel)
        {
            RAPDU selectOseResponse;
            AppleVasError error;
            if (!SelectOSE(cardChannel, out error, out selectOseResponse))
                return false;

            AppleVasError error2;
            if (!ProcessSelectOSEResponse(selectOseResponse, out error2))
                return false;

            return true;
        }

        /// <summary>
        /// The error from validation overwrites the one from the exchange, so the caller sees
        /// whichever step failed.
        /// </summary>
        public bool SelectOSE(ICardApduTransmitter cardChannel, out AppleVasError error)
        {
            RAPDU selectOseResponse;
            if (!SelectOSE(cardChannel, out error, out selectOseResponse))
                return false;
            if (!ProcessSelectOSEResponse(selectOseResponse, out error))
                return false;

            return true;
        }


        /// <summary>
        /// Uses AppleVasTerminalConfig.Default. The capability bit then depends on where this
        /// merchant sits in the default configuration's list, not in any instance's list.
        /// </summary>
        public static CAPDU CreateGetVasDataCommand(AppleVasConfig merchantConfig)
        {
            return CreateGetVasDataCommand(AppleVasTerminalConfig.Default, merchantConfig);
        }

        /// <summary>
        /// Builds the get-data command (CLA 80, INS CA, P1 01, P2 from terminalConfig, Le 00). Its
        /// body is a fixed sequence of TLVs: 9F22 = 01 00, 9F25 = merchant id, 9F28 = four zero
        /// bytes, 9F26 = capabilities, and 9F29 = URL when one is set.
        /// </summary>
        public static CAPDU CreateGetVasDataCommand(AppleVasTerminalConfig terminalConfig, AppleVasConfig merchantConfig)
        {
            bool first_merchant = true;
            if (terminalConfig.Merchants != null)
            {
                // The loop stops before the last entry, so first_merchant stays true only for the
                // last merchant in the list or one not in it. With merchants A, B and C, the
                // commands for A and B carry 0x80 in the capability byte and the command for C
                // does not.
                for (var i = 0; i < terminalConfig.Merchants.Count - 1; i++)
                {
                    if (merchantConfig == terminalConfig.Merchants[i])
                        first_merchant = false;
                }
            }

            byte[] data = new byte[0];
            Asn1Tlv t;

            t = new Asn1Tlv(0x9F22, new byte[] { 0x01, 0x00 });
            data = BinUtils.Concat(data, t.Serialize());

            Logger.Debug("\tMerchantId={0}", merchantConfig.Id.ToHex());
            t = new Asn1Tlv(0x9F25, merchantConfig.Id);
            data = BinUtils.Concat(data, t.Serialize());

            t = new Asn1Tlv(0x9F28, new byte[4]);
            data = BinUtils.Concat(data, t.Serialize());

            byte[] cap_1set = new byte[4];
            // Byte 3 carries CapabilitiesSet1. The 0x80 bit is ORed on top of it, so a configured
            // value that already has bit 7 set sends 0x80 for every merchant.
            cap_1set[3] = terminalConfig.CapabilitiesSet1;
            if (!first_merchant)
                cap_1set[3] |= 0x80;
            t = new Asn1Tlv(0x9F26, cap_1set);
            data = BinUtils.Concat(data, t.Serialize());

            // The URL TLV is included only for a non-empty URL.
            if (!string.IsNullOrEmpty(merchantConfig.Url))
            {
                Logger.Debug("\tMerchant.Url={0}", merchantConfig.Url);
                t = new Asn1Tlv(0x9F29, merchantConfig.Url.ToBytes(false));
                data = BinUtils.Concat(data, t.Serialize());
            }

            var cmd = new CAPDU(0x80, 0xCA, 0x01, terminalConfig.P2, data, 0x00);
            return cmd;
        }

        /// <summary>
        /// Parses the data part of a successful get-data reply. An empty body is a success with
        /// rawMessage null, meaning this merchant has no pass to send. Otherwise the body must be a
        /// 70 template, and the value of its 9F27 TLV becomes rawMessage.
        /// </summary>
        public static bool ExtractVasDataResponse(byte[] responseData, out byte[] rawMessage, out AppleVasError error)
        {
            rawMessage = null;
            Logger.Debug("AppleVAS:ProcessVasDataResponse({0})", responseData.ToHex());
            if (responseData == null || responseData.Length == 0)
            {
                error = AppleVasError.Success;
                return true;
            }
            var a = Asn1Tlv.Unserialize(responseData);
            if (a == null || a.T_AsWord != 0x70 /* Template */)
            {
                Logger.Debug("\tResponse is not a valid VAS data template");
                error = AppleVasError.WrongResponseData;
                return false;
            }

            var d = a.V;
            // Inner TLVs are walked in the same way as in the select reply. If 9F27 appears more
            // than once, the last one wins. 9F2A is only logged.
            while (d != null && d.Length != 0)
            {
                a = Asn1Tlv.Unserialize(d, out d);
                if (a != null)
                {
                    switch (a.T_AsWord) 
                    {
                        case 0x9F27:    // VAS data
                            Logger.Debug("\tVasData={0}", a.V.ToHex());
                            rawMessage = a.V;
                            break;
                        case 0x9F2A:    // VAS token
                            Logger.Debug("\tMobileToken={0}", a.V.ToHex());
                            break;
                        default:
                            Logger.Debug("\tGot unknown TLV {0}", a.T.ToHex());
                            break;
                    }

                }
            }

            // A template without 9F27 is an error (NoVasMessage), unlike the empty body above,
            // which counts as success.
            if (rawMessage == null)
            {
                Logger.Debug("\tNo VAS message in the response");
                error = AppleVasError.NoVasMessage;
                return false;
            }

            error = AppleVasError.Success;
            return true;
        }

        /// <summary>
        /// Maps a non-9000 status word to a specific error before any data is looked at. On 9000
        /// the data is handed to ExtractVasDataResponse.
        /// </summary>
        public static bool ProcessGetVasDataResponse(RAPDU response, out byte[] rawMessage, out AppleVasError error)
        {
            rawMessage = null;

            if (response.SW != 0x9000)
            {
                Logger.Debug("\tSW={0:X04}", response.SW);

                switch (response.SW)
                {
                    // WaitingForActivation is the one error that makes DoTransaction skip the
                    // removal command.
                    case (0x6287):
                        error = AppleVasError.WaitingForActivation;
                        break;
                    case (0x6984):
                        error = AppleVasError.WaitingForIntervention;
                        break;
                    case (0x6A83):
                        error = AppleVasError.NoVasMerchant;
                        break;
                    default:
                        error = AppleVasError.WrongResponseStatusWord;
                        break;
                }

                return false;
            }

            return ExtractVasDataResponse(response.DataBytes, out rawMessage, out error);
        }

        /// <summary>
        /// Adds decoding on top of the status and template checks. A successful reply with no
        /// message gives null with Success, so the caller must check error, not just null, to tell
        /// "nothing to read" from a failure.
        /// </summary>
        public static AppleVasData ProcessGetVasDataResponse(RAPDU response, AppleVasConfig config, out AppleVasError error)
        {
            byte[] rawMessage;

            if (!ProcessGetVasDataResponse(response, out rawMessage, out error))
                return null;

            if (rawMessage == null || rawMessage.Length == 0)
            {
                error = AppleVasError.Success;
                return null;
            }

            return AppleVasData.Create(config, rawMessage, out error);
        }

        public bool GetVasData(ICardApduTransmitter cardChannel, AppleVasConfig merchantConfig, out byte[] rawMessage, out AppleVasError error)
        {
            return GetVasData(cardChannel, AppleVasTerminalConfig.Default, merchantConfig, out rawMessage, out error);
        }

        /// <summary>
        /// Transmits the command for one merchant and applies the same transport checks as
        /// SelectOSE (null reply, or fewer than two bytes) before mapping the status word and
        /// extracting the message.
        /// </summary>
        public bool GetVasData(ICardApduTransmitter cardChannel, AppleVasTerminalConfig terminalConfig, AppleVasConfig merchantConfig, out byte[] rawMessage, out AppleVasError error)
        {
            Logger.Debug("AppleVAS:GetVasData");

            var cmd = CreateGetVasDataCommand(terminalConfig, merchantConfig);
            Logger.Debug("<" + cmd.AsString());
            var response = cardChannel.Transmit(cmd);
            if (response == null)
            {
                Logger.Debug("\tNo response");
                error = AppleVasError.Communication;
                rawMessage = null;
                return false;
            }
            Logger.Debug(">" + response.AsString());
            if (response.Length < 2)
            {
                Logger.Debug("\tResponse is too short");
                error = AppleVasError.Communication;
                rawMessage = null;
                return false;
            }

            return ProcessGetVasDataResponse(response, out rawMessage, out error);
        }


        public bool GetVasData(ICardApduTransmitter cardChannel, AppleVasConfig merchantConfig, out byte[] rawMessage)
        {
            return GetVasData(cardChannel, AppleVasTerminalConfig.Default, merchantConfig, out rawMessage);
        }

        /// <summary>
        /// Same exchange as the overload above, but the error code is discarded.
        /// </summary>
        public bool GetVasData(ICardApduTransmitter cardChannel, AppleVasTerminalConfig terminalConfig, AppleVasConfig merchantConfig, out byte[] rawMessage)
        {
            AppleVasError error;
            return GetVasData(cardChannel, terminalConfig, merchantConfig, out rawMessage, out error);
        }

        public AppleVasData GetVasData(ICardApduTransmitter cardChannel, AppleVasConfig merchantConfig, out AppleVasError error)
        {
            return GetVasData(cardChannel, AppleVasTerminalConfig.Default, merchantConfig, out error);
        }

        /// <summary>
        /// Full per-merchant read used by DoTransaction: exchange, message extraction, key
        /// preparation, then decryption through AppleVasData.Create. A successful reply with no
        /// message returns null with Success, which DoTransaction treats as "try the next
        /// merchant".
        /// </summary>
        public AppleVasData GetVasData(ICardApduTransmitter cardChannel, AppleVasTerminalConfig terminalConfig, AppleVasConfig merchantConfig, out AppleVasError error)
        {
            byte[] rawMessage;

            if (!GetVasData(cardChannel, terminalConfig, merchantConfig, out rawMessage, out error))
                return null;

            if (rawMessage == null || rawMessage.Length == 0)
            {
                Logger.Debug("\tNo VAS message in response");
                error = AppleVasError.Success;
                return null;
            }

            var privateKeyIds = merchantConfig.PrivateKeyIds;          
            // Every key slot is prepared before decrypting, because nothing here tells which key
            // the message was made for. Null slots are logged and skipped. Uninitialised
            // secure-element keys are initialised on the same card channel. Uninitialised software
            // keys are only logged as an error, and Create is still called.
            for(int i = 0; i < merchantConfig.privateKeys.Count; i++)
            {
                if (merchantConfig.privateKeys[i] == null)
                {
                    Logger.Debug("The merchant does not know this PublicKeyId");
                }
                else if (!merchantConfig.privateKeys[i].IsInitialized())
                {
                    if (merchantConfig.privateKeys[i] as PrivateKeySoftware != null)
                        Logger.Error("Error, merchantPrivateKey should have been initialized");
                    else if(merchantConfig.privateKeys[i] as PrivateKeySecureElement != null)
                    {
                        Logger.Error(string.Format("Initializing PrivateKeySecureElement idx={0}", (merchantConfig.privateKeys[i] as PrivateKeySecureElement).KeyIndex));
                        (merchantConfig.privateKeys[i] as PrivateKeySecureElement).Initialize(cardChannel);
                    }                        
                }
            }

            return AppleVasData.Create(merchantConfig, rawMessage, out error);
        }

        /// <summary>
        /// Runs SC1 first and then the pass-type test, and stops at the first one that fails.
        /// </summary>
        public static bool SelfTest(bool throwException = true)
        {
            System.Console.WriteLine("Running SelftTest");

            if (!SelfTest_SC1(throwException))
                return false;

            if (!SelfTest_PassTypeId(throwException))
                return false;

            return true;
        }

        /// <summary>
        /// Walks the decoding chain one step at a time on a fixed reply: build the merchant config
        /// from the seed string and load its private key, extract the 9F27 message, and check its
        /// first four bytes against SHA-256 of the public key's last 32 bytes. It then decrypts the
        /// rest of the message, decodes the time and public key, and finally decodes the extracted
        /// message through AppleVasData.Create.
        /// </summary>
        internal static bool SelfTest_PassTypeId(bool throwException = true)
        {
            AppleVasError error;

            var vas_data_selftest_1_hex = "70539F2A009F274DE4C68B59AE8D96FE4197A178C0E3AA8E6217F7F219CA59078F9D1FEDE60B4DEAC9A3FA0F0BBF75E2F6686A40D39592CDD5FBDC61F475BF9D2AFF47FED8264B99CA0037B38FF2EDB9A883B0026C";
            var merchant_public_key_b64 = "MDkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDIgACKkPmF8igCoMCt8JvJxPD/sGOvR9zfHDDzexImIuX73k=";
            var merchant_private_key_b64 = "<merchant private key, base64>";
            var merchant_id_seed = "pass.com.example.test";

            var config = new AppleVasConfig(merchant_id_seed);
            System.Console.WriteLine("MerchantId=" + config.Id.ToHex());

            var merchant_private_key_raw = StrUtils.Base64Decode(merchant_private_key_b64);
            System.Console.WriteLine("PrivateKeyRaw=" + merchant_private_key_raw.ToHex());
            if (!config.AddPrivateKey(merchant_private_key_raw))
            {
                System.Console.WriteLine("Failed to load the private key");
                return false;
            }
            // Reads the id of the key just loaded, which is the first entry, since the config
            // holds no other keys.
            System.Console.WriteLine("PrivateKeyId=" + config.PrivateKeyIds[0].ToHex());

            var response_data = BinConvert.HexToBytes(vas_data_selftest_1_hex);

            byte[] rawMessage;
            if (!ExtractVasDataResponse(response_data, out rawMessage, out error))
                return false;
            System.Console.WriteLine("AppleVAS:SelfTest:VAS data={0}", rawMessage.ToHex());

            var merchantPublicKeyXHash1 = BinUtils.Copy(rawMessage, 0, 4);
            System.Console.WriteLine("AppleVAS:SelfTest:merchantPublicKeyXHash={0}", merchantPublicKeyXHash1.ToHex());

            var merchantPublicKey = StrUtils.Base64Decode(merchant_public_key_b64);
            System.Console.WriteLine("AppleVAS:SelfTest:merchantPublicKey={0}", merchantPublicKey.ToHex());

            // Takes the last 32 bytes of the decoded public key, and only their SHA-256 digest is
            // compared. Only the first four digest bytes are checked against the message prefix.
            var merchantPublicKeyX = BinUtils.Copy(merchantPublicKey, merchantPublicKey.Length - 32, 32);
            System.Console.WriteLine("AppleVAS:SelfTest:merchantPublicKeyX={0}", merchantPublicKeyX.ToHex());

            var merchantPublicKeyXHash2 = AppleVasCrypto.SHA256(merchantPublicKeyX);
            System.Console.WriteLine("AppleVAS:SelfTest:merchantPublicKeyXHash={0}", merchantPublicKeyXHash2.ToHex());

            if (!BinUtils.Equals(merchantPublicKeyXHash1, merchantPublicKeyXHash2, 4))
            {
                System.Console.WriteLine("AppleVAS:SelfTest:Wrong hash");
                return false;
            }
            System.Console.WriteLine("AppleVAS:SelfTest:Hash is OK");
            System.Console.WriteLine();

            // Copies from offset 4, skipping the four hash bytes compared above.
            var cryptogram = BinUtils.Copy(rawMessage, 4, 0);
            System.Console.WriteLine("AppleVAS:SelfTest:mobileCrytogram={0}", cryptogram.ToHex());
            System.Console.WriteLine();
            System.Console.WriteLine();


            // Decrypts with the merchant id and the key looked up by its id, the same inputs
            // AppleVasData.Create works from.
            var decryptedCryptogram = AppleVasData.DecryptCryptogram(config.Id, config.GetPrivateKey(config.PrivateKeyIds[0]), cryptogram, out error);
            if (decryptedCryptogram == null)
                return false;

            System.DateTime transactionTime;
            byte[] applePublicKey;
            if (!AppleVasData.Decode(decryptedCryptogram, out transactionTime, out applePublicKey))
                return false;

            AppleVasData.IsTimestampAllowed(transactionTime, System.DateTime.UtcNow, 100);

            // The combined route must succeed too, so a change that breaks only Create, or only
            // the separate steps, still fails the test.
            var data = AppleVasData.Create(config, rawMessage, out error);
            if (data == null)
                return false;

            System.Console.WriteLine("SelftTest1 OK");

            return true;
        }

        /// <summary>
        /// Runs the same extract, decrypt, decode and Create sequence on a second fixed reply and a
        /// byte-array merchant seed, without the key-hash check. The error code is printed at each
        /// failing step.
        /// </summary>
        internal static bool SelfTest_SC1(bool throwException = true)
        {
            AppleVasError error;

            var merchant_id_seed = new byte[] { 0x73, 0xf1, 0x63, 0x9a, 0xbb, 0x7a, 0xb7, 0xae, 0x44, 0xa6, 0x9d, 0xcc, 0xf6, 0xa7, 0x3d, 0xc2, 0xed, 0x6d, 0x64, 0x53, 0x36, 0x3d, 0x18, 0xe7, 0xbc, 0x28, 0x19, 0x1e, 0xff, 0xfd, 0xc3, 0xd3 };
            var merchant_private_key = new byte[32];
            var response_data = new byte[] { 0x70, 0x5E, 0x9F, 0x2A, 0x00, 0x9F, 0x27, 0x58, 0x85, 0x8B, 0x52, 0x42, 0x06, 0xAF, 0xF5, 0x19, 0x1C, 0x67, 0xC3, 0x79, 0x1A, 0xEF, 0x04, 0x7B, 0x2E, 0x5E, 0x06, 0x91, 0xBE, 0x74, 0xF5, 0xEF, 0x3F, 0xEF, 0x02, 0x62, 0xE4, 0x41, 0x9C, 0x77, 0x7C, 0xDF, 0x59, 0xE5, 0x2A, 0xF7, 0x99, 0x8B, 0x1B, 0x08, 0x57, 0x16, 0xF5, 0x89, 0x71, 0x9E, 0x83, 0x72, 0x50, 0x70, 0x8F, 0xC7, 0x88, 0x3D, 0xF3, 0xD5, 0xCD, 0xEC, 0x8E, 0x93, 0xBE, 0xC1, 0xAB, 0xA4, 0x0C, 0x2F, 0xD1, 0xFC, 0x89, 0xEA, 0xC5, 0xFE, 0x09, 0xC5, 0xA2, 0xCD, 0xDF, 0x9A, 0x37, 0x2E, 0x55, 0x03, 0xD4, 0xFF, 0x4A, 0xE0 };

            var config = new AppleVasConfig(merchant_id_seed);
            System.Console.WriteLine("MerchantId=" + config.Id.ToHex());
            System.Console.WriteLine("PrivateKeyRaw=" + merchant_private_key.ToHex());
            if (!config.AddPrivateKey(merchant_private_key))
            {
                System.Console.WriteLine("Failed to load the private key");
                return false;
            }
            System.Console.WriteLine("PrivateKeyId=" + config.PrivateKeyIds[0].ToHex());

            byte[] rawMessage;
            if (!ExtractVasDataResponse(response_data, out rawMessage, out error))
            {
                System.Console.WriteLine(error);
                return false;
            }
            System.Console.WriteLine("AppleVAS:SelfTest:VAS data={0}", rawMessage.ToHex());

            // Copies from offset 4 as in the pass-type test, skipping the key-hash prefix of the
            // message.
            var cryptogram = BinUtils.Copy(rawMessage, 4, 0);
            System.Console.WriteLine("AppleVAS:SelfTest:mobileCrytogram={0}", cryptogram.ToHex());

            var decryptedCryptogram = AppleVasData.DecryptCryptogram(config.Id, config.GetPrivateKey(config.PrivateKeyIds[0]), cryptogram, out error);
            if (decryptedCryptogram == null)
            {
                System.Console.WriteLine(error);
                return false;
            }

            System.DateTime transactionTime;
            byte[] applePublicKey;
            if (!AppleVasData.Decode(decryptedCryptogram, out transactionTime, out applePublicKey))
            {
                System.Console.WriteLine(error);
                return false;
            }

            AppleVasData.IsTimestampAllowed(transactionTime, System.DateTime.UtcNow, 100);

            // As in the pass-type test, the extracted message is also decoded through
            // AppleVasData.Create, so both routes must succeed on this sample.
            var data = AppleVasData.Create(config, rawMessage, out error);
            if (data == null)
            {
                System.Console.WriteLine(error);
                return false;
            }

            System.Console.WriteLine("SelftTest2 OK");
            return true;
        }
    }
}
