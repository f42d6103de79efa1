/*
 * Response payload types for the REST API, serialized through JsonableObject: firmware metadata
 * fields, a configuration identifier and a device exchange response.
 */
using System;
using CompanionService.Common;
using VeldaNix.LibCs;
using VeldaNix.PCSC;
using Grapevine.Interfaces.Server;
using Grapevine.Shared;
using Newtonsoft.Json;
using VeldaNix.LibCs.Windows;
using Newtonsoft.Json.Linq;
using VeldaNix.DrariLio.Config;
using VeldaNix.DrariLio.Direct;

namespace CompanionService.Rest
{
    public class CompanionRestData
    {
        public class FirmwareInfo : JsonableObject
        {
            public string Vendor;
            public string Product;
            public string Firmware;
            public string Version;
            public string Revision;
            public string BuildDateTime;
        }

        public class ConfigInfo : JsonableObject
        {
            public string ConfigId;
            /// <summary>
            /// ConfigInfo and ExchangeResponse both start with Result "success", so a handler must
            /// overwrite it to report any other outcome.
            /// </summary>
            public string Result = "success";
        }

        public class ExchangeResponse : JsonableObject
        {
            public string Response;
            public string Result = "success";
        }

    };

}
