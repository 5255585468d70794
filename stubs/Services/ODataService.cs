// Stand-in for the OData services that callers point this library at: serves $metadata and entity sets on HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Services
{
    public class ODataService : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _rootPath;
        private readonly string _authorization;
        private readonly IDictionary<string, object[]> _entitySets;

        public ODataService(string prefix, string authorization, IDictionary<string, object[]> entitySets)
        {
            _rootPath = new Uri(prefix).AbsolutePath;
            _authorization = authorization;
            _entitySets = entitySets;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            _listener.BeginGetContext(onRequest, null);
        }

        private void onRequest(IAsyncResult result)
        {
            if (!_listener.IsListening)
            {
                return;
            }

            HttpListenerContext context = _listener.EndGetContext(result);
            _listener.BeginGetContext(onRequest, null);

            string path = context.Request.Url.AbsolutePath.Substring(_rootPath.Length);
            object[] rows;
            if (path == "$metadata")
            {
                respond(context, 200, "application/xml", new StreamReader(GetType().Assembly.GetManifestResourceStream("metadata.xml")).ReadToEnd());
            }
            else if (!_entitySets.TryGetValue(path, out rows))
            {
                respond(context, 404, "text/plain", "Not found");
            }
            else if (context.Request.Headers["Authorization"] != _authorization)
            {
                respond(context, 401, "text/plain", "Unauthorized");
            }
            else
            {
                string top = context.Request.QueryString["$top"];
                var value = top == null ? rows : rows.Take(int.Parse(top));
                respond(context, 200, "application/json", JsonConvert.SerializeObject(new { value = value }));
            }
        }

        private static void respond(HttpListenerContext context, int statusCode, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
