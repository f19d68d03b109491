/*
 * Reports a finished upload by POSTing a JSON message: UploadComplete removes the query from the
 * upload address, fills an UploadCompleteModel with the details, serializes it with Json.NET and
 * sends it.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Eltelix.Azure.StorageExplorerUI
{
    class Notification
    {
        private const string FunctionUrl = "https://upload-notify.example/api/MigrationUploadComplete?code=YOUR_FUNCTION_KEY";

        public static void UploadComplete(string filename, long filesize, string sasUrl, string siteId, string rate, string migrationId)
        {
            // Any exception, such as a malformed address or a failed request, is swallowed, so
            // callers never learn whether the notification arrived.
            try
            {
                Uri sasUri = new Uri(sasUrl);
                string url = sasUrl.Replace(sasUri.Query, "");
                var uploadNotification = new UploadCompleteModel() { Operation = "upload", Filename = filename, Filesize = filesize, Siteid = siteId, URL = url, Rate = rate, MigrationId = migrationId };

                var data = JsonConvert.SerializeObject(uploadNotification);

                using (WebClient client = new WebClient())
                {
                    client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
                    // The NOTIFICATION_URL environment variable overrides the built-in endpoint,
                    // and UploadString sends the data as a POST.
                    client.UploadString(Environment.GetEnvironmentVariable("NOTIFICATION_URL") ?? FunctionUrl, data);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The property names become the JSON keys.
        /// </summary>
        class UploadCompleteModel
        {
            public string Operation { get; set; }
            public string Filename { get; set; }
            public long Filesize { get; set; }
            public string Siteid { get; set; }
            public string URL { get; set; }
            public string Rate { get; set; }
            public string MigrationId { get; set; }
        }
    }
}
