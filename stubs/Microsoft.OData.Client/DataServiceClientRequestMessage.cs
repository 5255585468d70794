// Stand-in for Microsoft.OData.Client, which NuGet here does not serve: sets the headers of the request about to be sent.
using System.Net;

namespace Microsoft.OData.Client
{
    public class DataServiceClientRequestMessage
    {
        private readonly HttpWebRequest _request;

        public DataServiceClientRequestMessage(HttpWebRequest request)
        {
            _request = request;
        }

        public void SetHeader(string headerName, string headerValue)
        {
            _request.Headers[headerName] = headerValue;
        }
    }
}
