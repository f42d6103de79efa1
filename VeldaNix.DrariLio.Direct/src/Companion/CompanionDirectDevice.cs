using System;
using System.Collections.Generic;
using System.Net;

using Newtonsoft.Json.Linq;

using VeldaNix.LibCs;

namespace VeldaNix.DrariLio.Direct
{
    /// <summary>
    /// A device reached through the REST API of the Companion service (GET devices, GET device/ID,
    /// POST device/ID/exchange with {"Command": hex of CLA + data, "Timeout": ms} giving {"Response": hex})
    /// </summary>
    public class CompanionDirectDevice : DirectDevice
    {
        public const string DefaultApiUrl = "http://127.0.0.1:3998/";

        /// <summary>
        /// The URL given by the user (-C), else the one published by the running service
        /// </summary>
        public static string UserApiUrl;
        public static string DetectedApiUrl;

        private bool isOpen;

        public CompanionDirectDevice(string deviceId) : base("companion:" + deviceId)
        {
            this.deviceId = deviceId;
        }

        public static string ApiUrl()
        {
            string url = UserApiUrl ?? DetectedApiUrl ?? DefaultApiUrl;
            return url.EndsWith("/") ? url : url + "/";
        }

        private static string Request(string path, string body = null)
        {
            using (var client = new WebClient())
            {
                client.Proxy = null;
                if (body == null)
                    return client.DownloadString(ApiUrl() + path);
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString(ApiUrl() + path, body);
            }
        }

        public static List<string> EnumDevices()
        {
            var result = new List<string>();
            foreach (JToken device in JArray.Parse(Request("devices")))
                result.Add("companion:" + (string)device["DeviceId"]);
            return result;
        }

        public override bool Open()
        {
            try
            {
                Request("device/" + deviceId);
                isOpen = true;
            }
            catch (Exception e)
            {
                logger.error("Companion device {0} not available: {1}", deviceId, e.Message);
                SetLastDeviceError(DeviceError.NotOpen);
                isOpen = false;
            }
            return isOpen;
        }

        public override void Close()
        {
            isOpen = false;
        }

        public override bool Active()
        {
            return isOpen;
        }

        public override bool Exchange(byte cla, byte[] send, out byte[] recv, ExchangeOptions options)
        {
            recv = null;
            if (!isOpen)
            {
                SetLastDeviceError(DeviceError.NotOpen);
                return false;
            }

            byte[] command = BinUtils.Concat(cla, send);
            var request = new JObject();
            request["Command"] = BinConvert.ToHex(command);
            if (options != null)
                request["Timeout"] = options.TimeoutMs;
            if (options == null || !options.HideExchanges)
                logger.debug("<{0}", BinConvert.ToHex(command));

            BeforeExchange(command.Length);
            try
            {
                recv = BinConvert.HexToBytes((string)JObject.Parse(Request("device/" + deviceId + "/exchange", request.ToString()))["Response"]);
            }
            catch (Exception e)
            {
                logger.warning("Exchange through Companion failed: {0}", e.Message);
                SetLastDeviceError(DeviceError.IO);
                recv = null;
                return false;
            }
            AfterExchange(recv.Length);

            if (options == null || !options.HideExchanges)
                logger.debug(">{0}", BinConvert.ToHex(recv));
            SetLastDeviceError(DeviceError.OK);
            return true;
        }
    }
}
