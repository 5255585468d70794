// Stand-in for Microsoft.OData.Client, which NuGet here does not serve: reads an entity set over HTTP as JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Microsoft.OData.Client
{
    public class DataServiceContext
    {
        private readonly Uri _serviceRoot;

        public DataServiceContext(Uri serviceRoot)
        {
            _serviceRoot = serviceRoot;
        }

        public event EventHandler<BuildingRequestEventArgs> BuildingRequest;

        public event EventHandler<SendingRequest2EventArgs> SendingRequest2;

        public DataServiceQuery<T> CreateQuery<T>(string entitySetName)
        {
            return new DataServiceQuery<T>(this, entitySetName);
        }

        internal List<T> Execute<T>(string entitySetName)
        {
            var buildingArgs = new BuildingRequestEventArgs("GET", new Uri(_serviceRoot.AbsoluteUri.TrimEnd('/') + "/" + entitySetName));
            if (BuildingRequest != null)
            {
                BuildingRequest(this, buildingArgs);
            }

            var request = (HttpWebRequest)WebRequest.Create(buildingArgs.RequestUri);
            request.Method = buildingArgs.Method;
            request.Accept = "application/json";
            if (SendingRequest2 != null)
            {
                SendingRequest2(this, new SendingRequest2EventArgs(new DataServiceClientRequestMessage(request)));
            }

            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // This stub reads the rows from the "value" array with Json.NET and does not track
                // them in the context. The real client materializes them as entities and, by
                // default, tracks them.
                return JObject.Parse(reader.ReadToEnd())["value"].ToObject<List<T>>();
            }
        }
    }
}
