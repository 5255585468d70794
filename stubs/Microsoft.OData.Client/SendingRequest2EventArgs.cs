// Stand-in for Microsoft.OData.Client, which NuGet here does not serve: the request message about to be sent.
using System;

namespace Microsoft.OData.Client
{
    public class SendingRequest2EventArgs : EventArgs
    {
        public SendingRequest2EventArgs(DataServiceClientRequestMessage requestMessage)
        {
            RequestMessage = requestMessage;
        }

        public DataServiceClientRequestMessage RequestMessage { get; private set; }
    }
}
