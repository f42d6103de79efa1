using System;
using System.IO;
using System.Net;
using System.Text;

namespace VeldaNix.LibCs
{
    /// <summary>
    /// A small HTTP client: file downloads, and JSON requests to a base URL with HTTP Basic authentication.
    /// </summary>
    public class RestClient
    {
        private string baseUrl;
        private string login;
        private string password;

        public RestClient()
        {
        }

        public RestClient(string baseUrl, string login, string password)
        {
            this.baseUrl = baseUrl;
            this.login = login;
            this.password = password;
        }

        private WebClient CreateWebClient()
        {
            WebClient client = new WebClient();
            client.Encoding = Encoding.UTF8;
            if (!string.IsNullOrEmpty(login))
                client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(login + ":" + password));
            return client;
        }

        /// <summary>Downloads a text file and saves it (UTF-8). False on any failure.</summary>
        public bool DownloadTextFile(string url, string localFileName)
        {
            try
            {
                using (WebClient client = CreateWebClient())
                    File.WriteAllText(localFileName, client.DownloadString(url));
                return true;
            }
            catch (Exception e)
            {
                Logger.Debug("Failed to download {0} ({1})", url, e.Message);
                return false;
            }
        }

        /// <summary>Downloads a file as it is. False on any failure.</summary>
        public bool DownloadBinaryFile(string url, string localFileName)
        {
            try
            {
                using (WebClient client = CreateWebClient())
                    client.DownloadFile(url, localFileName);
                return true;
            }
            catch (Exception e)
            {
                Logger.Debug("Failed to download {0} ({1})", url, e.Message);
                return false;
            }
        }

        /// <summary>POSTs the body to the base URL followed by path (if any) and decodes the JSON answer. Throws on a network or HTTP error.</summary>
        public JSONObject POST_Json(string path, string body, string contentType)
        {
            using (WebClient client = CreateWebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = contentType;
                client.Headers[HttpRequestHeader.Accept] = "application/json";
                return JSONDecoder.Decode(client.UploadString(baseUrl + path, "POST", body));
            }
        }
    }
}
