/*
 * Serves PC/SC requests for the companion service: listing readers, opening a card session that
 * stays open across requests, sending APDUs and reader control commands, resetting and closing the
 * session, and reporting one reader's state. A successful connect registers a PcscPersistentOwner
 * and its PcscPersistentTimer in a static, lock-guarded table keyed by the owner's token. Later
 * requests carry that token in a JSON body. The handler looks the token up and checks that its
 * owner holds the reader named in the request before using the channel. Handlers report outcomes
 * as JsonableObject replies built by the nested ResultSuccess and ResultError factories.
 */
using Newtonsoft.Json;
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using System;
using System.Collections.Generic;
using System.Linq;

using CompanionService.Common;

namespace CompanionService.Pcsc
{
    class PcscCommon
    {
        /// <summary>
        /// Maps each session token to its owner and timer. All request handlers share it, so every
        /// read or write goes through ClientsListLock.
        /// </summary>
        static Dictionary<string, Tuple<PcscPersistentOwner , PcscPersistentTimer>> ClientsList = new Dictionary<string, Tuple<PcscPersistentOwner, PcscPersistentTimer>>();
        static readonly object ClientsListLock = new object();




        /// <summary>
        /// Registers a session under the owner's token. Dictionary.Add throws ArgumentException if
        /// that token is already present, so each open session needs a distinct token.
        /// </summary>
        public static void AddClient(PcscPersistentOwner owner, PcscPersistentTimer timer)
        {
            lock (ClientsListLock)
                ClientsList.Add(owner.GetToken(), new Tuple<PcscPersistentOwner, PcscPersistentTimer>(owner, timer));
        }



        /// <summary>
        /// Returns the owner for a token, or null when the token is unknown; callers turn null into
        /// an "Invalid Token" reply.
        /// </summary>
        public static PcscPersistentOwner GetClient(string token)
        {
            lock (ClientsListLock)
            {
                if (ClientsList.Keys.Contains(token))
                    return ClientsList[token].Item1;
                else
                    return null;
            }
        }



        /// <summary>
        /// Ends a session: the owner's channel and the timer are released, then the entry is
        /// dropped. All of this happens under one lock, so no other request can fetch the owner
        /// partway through. An unknown token is ignored, so a second call for the same token does
        /// nothing.
        /// </summary>
        public static void RemoveClient(string token)
        {
            lock (ClientsListLock)
            {
                if (ClientsList.ContainsKey(token))
                {
                    ClientsList[token].Item1.RemoveChannel();
                    ClientsList[token].Item2.Remove();
                    ClientsList.Remove(token);
                }
            }
        }

        /// <summary>
        /// Restarts the timer of a registered session; Transmit and Control call it for each
        /// accepted request. An unknown token does nothing.
        /// </summary>
        static void ResetClientTimer(string token)
        {
            lock (ClientsListLock)
            {
                if (ClientsList.ContainsKey(token))
                    ClientsList[token].Item2.ResetTimer();
            }
        }



        /// <summary>
        /// True only when the token names a registered session whose owner holds this reader; an
        /// unknown token gives false rather than an error.
        /// </summary>
        public static bool IsOwner(string readerName, string token)
        {
            PcscPersistentOwner owner = GetClient(token);
            if (owner==null)
                return false;

            return owner.IsOwner(readerName);
        }



        /// <summary>
        /// Replies with the reader list kept in Globals.PcscReaders; no token or JSON body is
        /// needed.
        /// </summary>
        public static JsonableObject ProcessReaders()
        {
            Logger.Trace("Reader list: {0}", Globals.PcscReaders.ToString());
            return ResultSuccess.ForReaders(Globals.PcscReaders);
        }



        /// <summary>
        /// Request body for transmit, disconnect, reset and control. Command is a hex string and
        /// Token is the value returned by connect. Both default to empty, so a body that lacks a
        /// field still deserializes.
        /// </summary>
        public class PcscAction
        {
            public string Command = "";
            public string Token = "";
        }



        /// <summary>
        /// On success the reply carries the protocol, the ATR in hex and the new token, and the
        /// session is added to the table. On failure the error is read from channel.LastError
        /// before Dispose, so the reply still reports why Connect failed.
        /// </summary>
        public static JsonableObject ProcessConnect(PcscReader pcscReader)
        {
            Logger.Trace("PCSC:Connect({0})", pcscReader.Name);
            SCardChannel channel = new SCardChannel(pcscReader.Name);
            if (channel == null)
                return ResultError.Generic("Failed to create a PC/SC channel to this reader.");

            if (channel.Connect())
            {
                PcscPersistentOwner client = new PcscPersistentOwner(channel);
                var response = ResultSuccess.ForConnect(channel);
                var channelTimer = new PcscPersistentTimer(client.GetToken());
                response.Token = client.GetToken();
                Logger.Trace("PCSC:Connected, token={0}", response.Token);
                AddClient(client, channelTimer);
                return response;
            }
            else
            {
                Logger.Trace("PCSC:Connect failed");
                var error = ResultError.ForChannel(channel);
                channel.Dispose();
                return error;
            }
        }



        /// <summary>
        /// Checks run in order: the JSON parses, the token is known, and the token owns this
        /// reader. Only then is the timer restarted, so a rejected request never extends a session.
        /// The hex command is parsed after that, e.g. "00A4040000" becomes five bytes.
        /// </summary>
        public static JsonableObject ProcessTransmit(PcscReader pcscReader, string jsonData)
        {
            Logger.Trace("PCSC:Transmit({0})", pcscReader.Name);
            PcscAction o;
            try
            {
                o = JsonConvert.DeserializeObject<PcscAction>(jsonData);

            }
            catch (Exception exc)
            {
                Logger.Trace("Failed to deserialize JSON {0}", jsonData);
                Logger.Trace(exc.Message);

                o = null;
            }
            if (o == null)
                return ResultError.Generic("Invalid data");

            PcscPersistentOwner client = GetClient(o.Token);
            if (client == null)
                return ResultError.Generic("Invalid Token");

            if (!client.IsOwner(pcscReader.Name))
                return ResultError.Generic("This token does not belong to this reader");

            ResetClientTimer(o.Token);

            SCardChannel channel = client.GetChannel();
            if (channel == null)
                return ResultError.Generic("Invalid channel");

            Logger.Trace("PCSC:Command={0}", o.Command);
            byte[] commandBytes;
            if (!BinConvert.TryHexToBytes(o.Command, out commandBytes))
                return ResultError.Generic("Field 'Command' must be an hex. value.");
            CAPDU command = new CAPDU(commandBytes);
            if (command == null)
                return ResultError.Generic("Field 'Command' must be an hex. value.");

            JsonableObject ret;
            // SCARD logging is on only for this one exchange and is switched off again once
            // Transmit returns.
            SCARD.UseLogger = true;
            RAPDU response = channel.Transmit(command);
            SCARD.UseLogger = false;
            if (response != null)
            {
                Logger.Trace("PCSC:Response={0}", response.ToString());
                ret = ResultSuccess.ForTransmit(response);
            }
            else
            {
                // A null response means the exchange failed. The error is captured from LastError
                // first, then the card is reset and the session unregistered. The token is no
                // longer valid after this, and the client must connect again.
                ret = ResultError.ForChannel(channel);
                Logger.Trace("PCSC:Disconnect({0}) [implicit]", pcscReader.Name);
                channel.DisconnectReset();
                RemoveClient(client.GetToken());
            }
            return ret;
        }



        /// <summary>
        /// Closes a session on request. The session is removed even when DisconnectReset fails, so
        /// the token is invalid afterwards in both cases; only the reply differs.
        /// </summary>
        public static JsonableObject ProcessDisconnect(PcscReader pcscReader, string jsonData)
        {
            Logger.Trace("PCSC:Disconnect({0}) [explicit]", pcscReader.Name);
            PcscAction o;
            try
            {
                o = JsonConvert.DeserializeObject<PcscAction>(jsonData);

            }
            catch (Exception exc)
            {
                Logger.Trace("Failed to deserialize JSON {0}", jsonData);
                Logger.Trace(exc.Message);

                o = null;
            }
            if (o == null)
                return ResultError.Generic("Invalid data");

            PcscPersistentOwner client = GetClient(o.Token);
            if (client == null)
                return ResultError.Generic("Invalid Token");

            if (!client.IsOwner(pcscReader.Name))
                return ResultError.Generic("This token does not belong to this reader");

            SCardChannel channel = client.GetChannel();
            if (channel == null)
                return ResultError.Generic("Invalid channel");

            JsonableObject ret;
            if (!channel.DisconnectReset())
                ret = ResultError.ForChannel(channel);
            else
                ret = ResultSuccess.Generic();

            RemoveClient(client.GetToken());
            return ret;
        }



        /// <summary>
        /// Resets the card through ReconnectReset while the same channel and token stay registered.
        /// Unlike Transmit and Control, this does not restart the session timer.
        /// </summary>
        public static JsonableObject ProcessReset(PcscReader pcscReader, string jsonData)
        {
            Logger.Trace("PCSC:Reset({0})", pcscReader.Name);
            PcscAction o;
            try
            {
                o = JsonConvert.DeserializeObject<PcscAction>(jsonData);

            }
            catch (Exception exc)
            {
                Logger.Trace("Failed to deserialize JSON {0}", jsonData);
                Logger.Trace(exc.Message);

                o = null;
            }
            if (o == null)
                return ResultError.Generic("Invalid data");

            PcscPersistentOwner client = GetClient(o.Token);
            if (client == null)
                return ResultError.Generic("Invalid Token");

            if (!client.IsOwner(pcscReader.Name))
                return ResultError.Generic("This token does not belong to this reader");

            SCardChannel channel = client.GetChannel();
            if (channel == null)
                return ResultError.Generic("Invalid channel");

            if (!channel.ReconnectReset())
                return ResultError.ForChannel(channel);

            return ResultSuccess.Generic();
        }



        /// <summary>
        /// Sends a control command to the reader, and the token is optional. With a session that
        /// owns the reader, its channel is reused. Without one, or when the session has no channel,
        /// a temporary channel is opened here and closed again before returning. The hex command is
        /// checked before any channel is opened.
        /// </summary>
        public static JsonableObject ProcessControl(PcscReader pcscReader, string jsonData)
        {
            PcscAction o;
            try
            {
                o = JsonConvert.DeserializeObject<PcscAction>(jsonData);

            }
            catch (Exception exc)
            {
                Logger.Trace("Failed to deserialize JSON {0}", jsonData);
                Logger.Trace(exc.Message);

                o = null;
            }
            if (o == null)
                return ResultError.Generic("Invalid data");

            Logger.Trace("PCSC:Control({0},{1})", pcscReader.Name, o.Command);
            byte[] commandBytes;
            if (!BinConvert.TryHexToBytes(o.Command, out commandBytes))
                return ResultError.Generic("Field 'Command' must be an hex. value.");

            // explicitConnect is true only when the session's own channel is used. Below, it
            // decides whether a failure tears down the session and whether the channel is closed
            // at the end.
            bool explicitConnect;
            PcscPersistentOwner client = GetClient(o.Token);
            SCardChannel channel;
            if (client!=null)
            {
                // A token that belongs to another reader's session is rejected rather than falling
                // back to a temporary channel.
                if (!client.IsOwner(pcscReader.Name))
                    return ResultError.Generic("This token does not belong to this reader");
                ResetClientTimer(o.Token);
                channel = client.GetChannel();
                if (channel == null)
                {
                    explicitConnect = false;
                    channel = new SCardChannel(pcscReader.Name);
                    if (channel == null)
                        return ResultError.Generic("Failed to create a PC/SC channel to this reader.");

                    if (!channel.Connect())
                    {
                        channel.Dispose();
                        return ResultError.Generic("Failed to connect to the PC/SC channel");
                    }
                }
                else
                {
                    explicitConnect = true;
                }
            }
            else
            {
                explicitConnect = false;
                channel = new SCardChannel(pcscReader.Name);
                if (channel == null)
                    return ResultError.Generic("Failed to create a PC/SC channel to this reader.");

                if (!channel.Connect())
                {
                    channel.Dispose();
                    return ResultError.Generic("Failed to connect to the PC/SC channel");
                }
            }

            JsonableObject ret;
            CAPDU command = new CAPDU(commandBytes);
            if (command == null)
                return ResultError.Generic("Field 'Command' is invalid");

            RAPDU response = channel.Control(command);
            if (response != null)
            {
                ret = ResultSuccess.ForControl(response);
            }
            else
            {
                ret = ResultError.ForChannel(channel);
                // On failure, only a session channel is reset and its session removed; a temporary
                // channel is left for the cleanup below.
                if (explicitConnect)
                {
                    Logger.Trace("PCSC:Disconnect({0}) [implicit]", pcscReader.Name);
                    channel.DisconnectReset();
                    RemoveClient(client.GetToken());
                }
                
            }
            // Temporary channels opened above are closed here on both success and failure; session
            // channels stay open.
            if (!explicitConnect)
            {
                channel.Disconnect();   // We did Connect, so let's Disconnect
                channel.Dispose();
            }

            return ret;
        }



        /// <summary>
        /// Refreshes the reader's state and returns the reader object itself as the reply. The body
        /// is optional: an empty, missing or unparseable body is replaced by an empty action. Owner
        /// then shows whether the given token's session holds this reader.
        /// </summary>
        public static JsonableObject ProcessReader(PcscReader pcscReader, string jsonData)
        {
            PcscAction o = null;
            if(!string.IsNullOrEmpty(jsonData))
            {
                try
                {
                    o = JsonConvert.DeserializeObject<PcscAction>(jsonData);
                }
                catch (Exception exc)
                {
                    Logger.Trace("Failed to deserialize JSON {0}", jsonData);
                    Logger.Trace(exc.Message);
                    o = null;
                }
            }
            
            if(o == null)
            {
                o = new PcscAction();
                o.Command = "";
                o.Token = "";
            }

            pcscReader.UpdateState();
            pcscReader.Owner = IsOwner(pcscReader.Name, o.Token);
            
            return pcscReader;
        }



        /// <summary>
        /// Success reply. Each ShouldSerializeX method follows the Json.NET convention for
        /// conditional serialization, so fields left null or empty are dropped from the JSON. Names
        /// and ReaderIds are written only as a pair. The private constructor means replies are made
        /// through the factories below.
        /// </summary>
        public class ResultSuccess : JsonableObject
        {
            public string Result = "success";
            public string[] Names;
            public string[] ReaderIds;
            public string Protocol;
            public string ATR;
            public string Response;
            public string Token = null;

            public bool ShouldSerializeResult()
            {
                return (!string.IsNullOrEmpty(Result));
            }

            public bool ShouldSerializeNames()
            {
                return (Names != null && ReaderIds != null);
            }

            public bool ShouldSerializeReaderIds()
            {
                return (Names != null && ReaderIds != null);
            }

            public bool ShouldSerializeProtocol()
            {
                return (!string.IsNullOrEmpty(Protocol));
            }

            public bool ShouldSerializeATR()
            {
                return (!string.IsNullOrEmpty(ATR));
            }

            public bool ShouldSerializeResponse()
            {
                return (!string.IsNullOrEmpty(Response));
            }

            public bool ShouldSerializeToken()
            {
                return (!string.IsNullOrEmpty(Token));
            }

            ResultSuccess() : base() { }

            public static ResultSuccess Generic()
            {
                return new ResultSuccess();
            }

            public static ResultSuccess ForConnect(SCardChannel channel)
            {
                // The protocol as text and the card's ATR as a hex string.
                return new ResultSuccess() { Protocol = channel.ProtocolAsString, ATR = BinConvert.ToHex(channel.CardAtr.GetBytes()) };
            }

            public static ResultSuccess ForTransmit(RAPDU rapdu)
            {
                return new ResultSuccess() { Response = rapdu.AsString() };
            }

            public static ResultSuccess ForControl(CardBuffer response)
            {
                return new ResultSuccess() { Response = response.AsString() };
            }

            /// <summary>
            /// Result is cleared, so the reader-list reply holds only the Names and ReaderIds
            /// arrays filled by GetNamesAndIds, with no "success" field.
            /// </summary>
            public static ResultSuccess ForReaders(PcscReaderListObject Readers)
            {
                var o = new ResultSuccess();
                o.Result = null;
                Readers.GetNamesAndIds(out o.Names, out o.ReaderIds);

                return o;
            }
        }



        /// <summary>
        /// Error reply. Result defaults to "error", Error holds a PC/SC code name and Message
        /// readable text, and each of these is omitted when empty.
        /// </summary>
        public class ResultError : JsonableObject
        {
            public string Result = "error";
            public string Error;
            public string Message;

            public bool ShouldSerializeError()
            {
                return (!string.IsNullOrEmpty(Error));
            }

            public bool ShouldSerializeMessage()
            {
                return (!string.IsNullOrEmpty(Message));
            }

            ResultError() : base() { }

            /// <summary>
            /// Error carrying only a message, e.g. "Invalid Token"; the message is also traced.
            /// </summary>
            public static ResultError Generic(string Message)
            {
                var o = new ResultError();
                o.Message = Message;
                Logger.Trace("Error {0}", o.Message);
                return o;
            }

            /// <summary>
            /// Converts the channel's LastError into both a code name and a description. Callers
            /// build it before any further operation on the channel, as ProcessConnect and
            /// ProcessTransmit do.
            /// </summary>
            public static ResultError ForChannel(SCardChannel channel)
            {
                var o = new ResultError();
                o.Error = SCARD.ErrorCodeToString(channel.LastError);
                o.Message = SCARD.ErrorToString(channel.LastError);
                Logger.Trace("PCSC:Error {0}", o.Error);
                return o;
            }
        }






    }
}
