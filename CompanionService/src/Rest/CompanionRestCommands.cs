using System;
using System.IO;
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using CompanionService.Common;
using Grapevine.Interfaces.Server;
using Newtonsoft.Json;
using VeldaNix.LibCs.Windows;
using Newtonsoft.Json.Linq;
using VeldaNix.DrariLio.Config;
using VeldaNix.DrariLio.Direct;

namespace CompanionService.Rest
{
    public static class CompanionRestCommands
    {
        /// <summary>
        /// Asks DirectDevice.DFUI for the metadata embedded in the firmware image and returns it as
        /// a string. If the image yields none, it returns null and sets errorResponse to
        /// "Unsupported file" instead.
        /// </summary>
        public static string GetFirmwareInfo(Byte[] Content, out CompanionRestController.RestResponse errorResponse)
        {
            if (!DirectDevice.DFUI.GetMetaData(Content, out Byte[] MetaData))
            {
                errorResponse = CompanionRestController.RestResponse.Error("Unsupported file");
                return null;
            }

            // Clearing errorResponse on success keeps the contract that exactly one of the return
            // value and errorResponse is non-null.
            errorResponse = null;
            return StrUtils.ToStr(MetaData);
        }

        /// <summary>
        /// This is the raw request body; both CreateFromRequest methods deserialize their JSON from
        /// it.
        /// </summary>
        public static string RequestToString(IHttpRequest request)
        {
            return request.Payload;
        }

        /// <summary>
        /// Builds a JSON array with one object per port, e.g. [ { "SerialPort": "COM3" } ]. When
        /// enumeration returns null the result is an empty array "[]" rather than an error.
        /// </summary>
        public static string GetSerialPortList()
        {
            var responseContent = new JArray();
            var commPortList    = SERIAL.EnumCommPorts();

            if (commPortList != null)
            {
                foreach (var commPort in commPortList)
                {
                    responseContent.Add( new JObject (new JProperty ("SerialPort", commPort.PortName)));
                }
            }

            return JsonConvert.SerializeObject(responseContent, Formatting.Indented);
        }


        /// <summary>
        /// Holds configuration parsed from a request and, for downloaded input, the path of the
        /// temp file it came from.
        /// </summary>
        public class ConfigDataFile
        {
            /// <summary>
            /// Path the content was read from; it is null for blob input and after Release deletes
            /// a temporary file.
            /// </summary>
            public string FileName;
            public ConfigData Content;
            /// <summary>
            /// This is set only on the download branch, and Release deletes nothing unless it is
            /// set, so a path the client named directly is not removed.
            /// </summary>
            public bool IsTemporary;

            /// <summary>
            /// Deletion failures are logged and swallowed, and FileName is cleared either way.
            /// Later calls, including the finalizer's, therefore do nothing, and a failed delete is
            /// not retried.
            /// </summary>
            public void Release()
            {
                if (IsTemporary && !String.IsNullOrEmpty(FileName))
                {
                    try
                    {
                        Logger.Trace("Deleting the file {0}", FileName);
                        File.Delete(FileName);
                    }
                    catch (Exception e)
                    {
                        Logger.Trace("Failed to delete file {0}", FileName);
                        Logger.Trace(e.Message);
                    }
                    FileName = null;
                }
            }

            /// <summary>
            /// Backstop for holders dropped without an explicit Release; in that case the temp file
            /// remains until the garbage collector finalizes the object.
            /// </summary>
            ~ConfigDataFile()
            {
                Release();
            }

            /// <summary>
            /// Resolves a File argument to a local path, downloading http/https URLs to a temp file
            /// first. It then checks that the path exists and is readable and loads it as JSON
            /// configuration.
            /// </summary>
            private static ConfigDataFile CreateFromFile(string FileName, out CompanionRestController.RestResponse errorResponse)
            {
                var ret = new ConfigDataFile();

                Logger.Trace("Looking for file {0}", FileName);

                // Anything without "://" is taken as a plain path, so "C:\cfg\a.json" and relative
                // paths skip the URL handling.
                if (FileName.Contains("://"))
                {
                    if (FileName.StartsWith("file://"))
                    {
                        ret.FileName = Uri.TryCreate(FileName, UriKind.Absolute, out Uri fileUri) ? fileUri.LocalPath : FileName.Substring(7);
                        Logger.Trace("Must be local file {0}", ret.FileName);
                    }
                    else if (FileName.StartsWith("http://") || FileName.StartsWith("https://"))
                    {
                        // The temp file is created before the download and marked temporary at
                        // once, so the Release on download failure deletes it.
                        ret.FileName = Path.GetTempFileName();
                        ret.IsTemporary = true;

                        var client = new RestClient();

                        Logger.Trace("Trying to dowload...");

                        if (!client.DownloadTextFile(FileName, ret.FileName))
                        {
                            errorResponse = CompanionRestController.RestResponse.Error("Download failed");
                            ret.Release();
                            return null;
                        }

                        Logger.Trace("Download saved to {0}", ret.FileName);

                        ret.IsTemporary = true;
                    }
                    else
                    {
                        Logger.Trace("Invalid URL scheme");
                        errorResponse = CompanionRestController.RestResponse.Error("Scheme not supported");
                        return null;
                    }
                }
                else
                {
                    Logger.Trace("Is it a local file maybe?");
                    ret.FileName = FileName;
                }

                // The checks run on the resolved path, so they apply to a downloaded copy as well
                // as to a local file.
                if (!File.Exists(ret.FileName))
                {
                    Logger.Trace("The file does not exist");
                    errorResponse = CompanionRestController.RestResponse.Error("File not found");
                    return null;
                }
                if (!FileUtils.IsReadable(ret.FileName))
                {
                    Logger.Trace("The file can't be read");
                    errorResponse = CompanionRestController.RestResponse.Error("Access denied");
                    return null;
                }

                // A null result means the file is not valid configuration, and the temp copy is
                // released before reporting.
                ret.Content = ConfigData.LoadFromFile(ret.FileName, "json");
                if (ret.Content == null)
                {
                    Logger.Trace("The file is not a valid configuration file");
                    errorResponse = CompanionRestController.RestResponse.Error("Unsupported content");
                    ret.Release();
                    return null;
                }

                errorResponse = null;
                return ret;
            }

            /// <summary>
            /// Decodes a base64 Blob and parses the bytes as configuration JSON. No file is
            /// involved, so the result has no FileName and Release does nothing.
            /// </summary>
            private static ConfigDataFile CreateFromBlob(string BlobStr, out CompanionRestController.RestResponse errorResponse)
            {
                const string Base64Header = "data:application/octet-stream;base64,";

                var ret = new ConfigDataFile();

                Logger.Trace("Processing Blob");

                // The header is optional: "data:application/octet-stream;base64,AAAA" and "AAAA"
                // decode the same. Only this exact, case-sensitive prefix is removed.
                if (BlobStr.StartsWith(Base64Header))
                {
                    Logger.Trace("Removing header");
                    BlobStr = BlobStr.Substring(Base64Header.Length);
                }

                if (!StrUtils.Base64TryDecode(BlobStr, out byte[] byteContent))
                {
                    Logger.Trace("The Blob is invalid");
                    errorResponse = CompanionRestController.RestResponse.Error("Invalid base64 string");
                    return null;
                }

                // The decoded bytes are turned into text with StrUtils.ToStr, because LoadFromJSON
                // takes a string.
                var stringContent = StrUtils.ToStr(byteContent);

                ret.Content = ConfigData.LoadFromJSON(stringContent, "");

                if (ret.Content == null)
                {
                    Logger.Trace("The Blob is not a valid configuration file");
                    errorResponse = CompanionRestController.RestResponse.Error("Unsupported content");
                    return null;
                }

                errorResponse = null;
                return ret;
            }

            /// <summary>
            /// Parses the request body into _Command and dispatches to the file or blob path.
            /// Exactly one of File and Blob must be non-empty, and empty strings count as absent.
            /// </summary>
            public static ConfigDataFile CreateFromRequest(IHttpRequest request, out CompanionRestController.RestResponse errorResponse)
            {
                _Command content;

                try
                {
                    // Malformed JSON throws here and becomes "Invalid data" rather than escaping
                    // to the caller.
                    content = JsonConvert.DeserializeObject<_Command>(CompanionRestCommands.RequestToString(request));
                }
                catch (Exception e)
                {
                    Logger.Trace("Failed to deserialize JSON");
                    Logger.Trace(e.Message);

                    errorResponse = CompanionRestController.RestResponse.Error("Invalid data");
                    return null;
                }

                // Deserialization can succeed yet yield null, e.g. for a body of literal null, so
                // this case is checked separately.
                if (content == null)
                {
                    Logger.Trace("Failed to deserialize JSON");
                    errorResponse = CompanionRestController.RestResponse.Error("Invalid data");
                    return null;
                }

                if (!String.IsNullOrEmpty(content.File) && !String.IsNullOrEmpty(content.Blob))
                {
                    Logger.Trace("Both File and Blob specified in the received JSON");
                    errorResponse = CompanionRestController.RestResponse.Error("Invalid arguments");
                    return null;
                }

                // File is tested first, but the check above already rules out both being set.
                if (!String.IsNullOrEmpty(content.File))
                    return ConfigDataFile.CreateFromFile(content.File, out errorResponse);
                if (!String.IsNullOrEmpty(content.Blob))
                    return ConfigDataFile.CreateFromBlob(content.Blob, out errorResponse);

                Logger.Trace("Neither File or Blob specified in the received JSON");
                errorResponse = CompanionRestController.RestResponse.Error("Invalid arguments");
                return null;
            }
        }

        /// <summary>
        /// Follows the same pipeline as ConfigDataFile but for firmware images. Content is kept as
        /// raw bytes and must pass DirectDevice.DFUI.IsValidFirmware instead of configuration
        /// parsing.
        /// </summary>
        public class FirmwareFile
        {
            public string FileName;
            public Byte[] Content;
            public bool IsTemporary;

            public void Release()
            {
                if (IsTemporary && !String.IsNullOrEmpty(FileName))
                {
                    try
                    {
                        Logger.Trace("Deleting the file {0}", FileName);
                        File.Delete(FileName);
                    }
                    catch (Exception e)
                    {
                        Logger.Trace("Failed to delete file {0}", FileName);
                        Logger.Trace(e.Message);
                    }
                    FileName = null;
                }
            }

            ~FirmwareFile()
            {
                Release();
            }

            /// <summary>
            /// Uses the same path resolution as ConfigDataFile.CreateFromFile, but downloads in
            /// binary. The bytes are then read fully into memory and validated as firmware.
            /// </summary>
            private static FirmwareFile CreateFromFile(string FileName, out CompanionRestController.RestResponse errorResponse)
            {
                var ret = new FirmwareFile();

                Logger.Trace("Looking for file {0}", FileName);

                if (FileName.Contains("://"))
                {
                    if (FileName.StartsWith("file://"))
                    {
                        ret.FileName = Uri.TryCreate(FileName, UriKind.Absolute, out Uri fileUri) ? fileUri.LocalPath : FileName.Substring(7);
                        Logger.Trace("Must be local file {0}", ret.FileName);
                    }
                    else if (FileName.StartsWith("http://") || FileName.StartsWith("https://"))
                    {
                        ret.FileName = Path.GetTempFileName();
                        ret.IsTemporary = true;

                        var client = new RestClient();

                        Logger.Trace("Trying to dowload...");

                        if (!client.DownloadBinaryFile(FileName, ret.FileName))
                        {
                            errorResponse = CompanionRestController.RestResponse.Error("Download failed");
                            ret.Release();
                            return null;
                        }

                        Logger.Trace("Download saved to {0}", ret.FileName);

                        ret.IsTemporary = true;
                    }
                    else
                    {
                        Logger.Trace("Invalid URL scheme");
                        errorResponse = CompanionRestController.RestResponse.Error("Scheme not supported");
                        return null;
                    }
                }
                else
                {
                    Logger.Trace("Is it a local file maybe?");
                    ret.FileName = FileName;
                }

                if (!File.Exists(ret.FileName))
                {
                    Logger.Trace("The file does not exist");
                    errorResponse = CompanionRestController.RestResponse.Error("File not found");
                    return null;
                }
                if (!FileUtils.IsReadable(ret.FileName))
                {
                    Logger.Trace("The file can't be read");
                    errorResponse = CompanionRestController.RestResponse.Error("Access denied");
                    return null;
                }

                // File.ReadAllBytes can still fail after the existence and readability checks,
                // e.g. if the file changes in between. Its exception is caught and reported as
                // "Read failed".
                try
                {
                    ret.Content = File.ReadAllBytes(ret.FileName);
                }
                catch (Exception e)
                {
                    Logger.Trace("Failed to read file {0}", ret.FileName);
                    Logger.Trace(e.Message);
                    errorResponse = CompanionRestController.RestResponse.Error("Read failed");
                    ret.Release();
                    return null;
                }

                // The validator's message goes only to the log; the client gets the generic
                // "Unsupported content".
                if (!DirectDevice.DFUI.IsValidFirmware(ret.Content, out string errorMessage))
                {
                    Logger.Trace("The file is not a valid firmware");
                    Logger.Trace(errorMessage);
                    errorResponse = CompanionRestController.RestResponse.Error("Unsupported content");
                    ret.Release();
                    return null;
                }

                Logger.Trace("Firmware file is OK");

                errorResponse = null;
                return ret;
            }

            /// <summary>
            /// Decodes straight into ret.Content, then validates it as firmware. No temp file is
            /// created, so nothing needs releasing on failure.
            /// </summary>
            private static FirmwareFile CreateFromBlob(string BlobStr, out CompanionRestController.RestResponse errorResponse)
            {
                const string Base64Header = "data:application/octet-stream;base64,";

                var ret = new FirmwareFile();

                Logger.Trace("Processing Blob");

                if (BlobStr.StartsWith(Base64Header))
                {
                    Logger.Trace("Removing header");
                    BlobStr = BlobStr.Substring(Base64Header.Length);
                }

                if (!StrUtils.Base64TryDecode(BlobStr, out ret.Content))
                {
                    Logger.Trace("The Blob is invalid");
                    errorResponse = CompanionRestController.RestResponse.Error("Invalid base64 string");
                    return null;
                }

                if (!DirectDevice.DFUI.IsValidFirmware(ret.Content, out string errorMessage))
                {
                    Logger.Trace("The Blob is not a valid firmware");
                    Logger.Trace(errorMessage);
                    errorResponse = CompanionRestController.RestResponse.Error("Unsupported content");
                    return null;
                }

                errorResponse = null;
                return ret;
            }

            /// <summary>
            /// Same request parsing and File/Blob rules as ConfigDataFile.CreateFromRequest, but it
            /// dispatches to the firmware factories.
            /// </summary>
            public static FirmwareFile CreateFromRequest(IHttpRequest request, out CompanionRestController.RestResponse errorResponse)
            {
                _Command content;

                try
                {
                    content = JsonConvert.DeserializeObject<_Command>(CompanionRestCommands.RequestToString(request));
                }
                catch (Exception e)
                {
                    Logger.Trace("Failed to deserialize JSON");
                    Logger.Trace(e.Message);

                    errorResponse = CompanionRestController.RestResponse.Error("Invalid data");
                    return null;
                }

                if (content == null)
                {
                    Logger.Trace("Failed to deserialize JSON");
                    errorResponse = CompanionRestController.RestResponse.Error("Invalid data");
                    return null;
                }

                if (!String.IsNullOrEmpty(content.File) && !String.IsNullOrEmpty(content.Blob))
                {
                    Logger.Trace("Both File and Blob specified in the received JSON");
                    errorResponse = CompanionRestController.RestResponse.Error("Invalid arguments");
                    return null;
                }

                if (!String.IsNullOrEmpty(content.File))
                    return FirmwareFile.CreateFromFile(content.File, out errorResponse);
                if (!String.IsNullOrEmpty(content.Blob))
                    return FirmwareFile.CreateFromBlob(content.Blob, out errorResponse);

                Logger.Trace("Neither File or Blob specified in the received JSON");
                errorResponse = CompanionRestController.RestResponse.Error("Invalid arguments");
                return null;
            }
        }

        /// <summary>
        /// Shape of the JSON request body. Newtonsoft maps properties onto these fields by name,
        /// case-insensitively by default, and missing properties stay null.
        /// </summary>
        private class _Command
        {
            public string File;
            public string Blob;
            public string Passphrase;
        }
    }
}
