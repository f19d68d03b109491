/*
 * Starts a loopback HTTP listener, points NOTIFICATION_URL at it and checks the POST sent by
 * UploadComplete. The JSON must carry its fields in a fixed order, and the URL must lose its SAS
 * query. A second call with an unparsable URL must return without throwing and send nothing within
 * a second.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Eltelix.Azure.StorageExplorerUI;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Eltelix.Azure.StorageExplorer.Tests
{
    public class NotificationTests
    {
        [Fact]
        public async Task UploadCompletePostsJsonWithoutSasAndSwallowsBadUrl()
        {
            // Binding to port 0 lets the system choose a free port, which is freed again for
            // HttpListener to take.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Environment.SetEnvironmentVariable("NOTIFICATION_URL", url + "api");
                Task<HttpListenerContext> request = listener.GetContextAsync();

                // Run on the pool because the call waits for the response that this test sends
                // only after reading the request.
                Task sent = Task.Run(() => Notification.UploadComplete("a.bin", 5, "http://127.0.0.1:10000/acct/c?sv=1&sig=x", "site", "2.5", "mig"));

                Assert.Same(request, await Task.WhenAny(request, Task.Delay(10000)));
                HttpListenerContext context = await request;
                Assert.Equal("POST", context.Request.HttpMethod);
                JObject json = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                context.Response.Close();
                await sent;
                Assert.Equal(new[] { "Operation", "Filename", "Filesize", "Siteid", "URL", "Rate", "MigrationId" },
                    json.Properties().Select(p => p.Name));
                // The query holding the signature is dropped, and only scheme, host, port and path
                // remain.
                Assert.Equal("http://127.0.0.1:10000/acct/c", (string)json["URL"]);

                request = listener.GetContextAsync();
                Notification.UploadComplete("a.bin", 5, "not a url", "site", "2.5", "mig");
                // No request arriving within one second means the bad URL was swallowed before any
                // POST.
                Assert.NotSame(request, await Task.WhenAny(request, Task.Delay(1000)));
            }
        }
    }
}
