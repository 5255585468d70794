/*
 * Starts a one-shot HttpListener on a free loopback port that echoes the request body,
 * Authorization header and Content-Type back as JSON, then posts through PostAndParseAsJObject and
 * checks all three arrived.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Services;
using Xunit;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy.Tests
{
    public class JsonHttpClientTests
    {
        [Fact]
        public async Task PostAndParseAsJObjectSendsTheBodyAndAuthorization()
        {
            string prefix = "http://127.0.0.1:" + Loopback.FreePort() + "/";
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // The listener runs on another task because Post blocks until a reply comes;
                // answering on the test thread would never return.
                Task echo = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    var answer = new JObject { { "body", JToken.Parse(new StreamReader(context.Request.InputStream).ReadToEnd()) }, { "authorization", context.Request.Headers["Authorization"] }, { "contentType", context.Request.ContentType } };
                    byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString());
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });

                JObject result = JsonHttpClient.PostAndParseAsJObject(prefix, "{\"name\":\"Ada\"}", "Bearer demo");

                // Awaiting the task makes any exception thrown while echoing fail the test.
                await echo;
                Assert.Equal("Ada", (string)result["body"]["name"]);
                Assert.Equal("Bearer demo", (string)result["authorization"]);
                // StartsWith, because StringContent adds "; charset=utf-8" after the media type.
                Assert.StartsWith("application/json", (string)result["contentType"]);
            }
        }
    }
}
