/*
 * Returns the URL fixed at construction for every service name, because serviceName is ignored.
 */
using Renlerio.Common;

namespace Example
{
    public class ServiceIdentifier : IServiceIdentifier
    {
        private readonly string _url;

        public ServiceIdentifier(string url)
        {
            _url = url;
        }

        public string GetWebServiceUrl(string serviceName)
        {
            return _url;
        }
    }
}
