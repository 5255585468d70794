// Stand-in for Microsoft.OData.Client, which NuGet here does not serve: the request a handler may change before it is made.
using System;

namespace Microsoft.OData.Client
{
    public class BuildingRequestEventArgs : EventArgs
    {
        public BuildingRequestEventArgs(string method, Uri requestUri)
        {
            Method = method;
            RequestUri = requestUri;
        }

        public string Method { get; set; }

        public Uri RequestUri { get; set; }
    }
}
