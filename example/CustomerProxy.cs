/*
 * Configures DynamicProxyBase for one OData service called "Demo". The constructor hands the base
 * the service identifier, an empty NetworkCredential and BasicHttpBinding. The overrides supply
 * fixed values: assembly "Demo.Proxy", a single client type "Demo.Container" and a bearer header.
 * Container asks the base for that client type by name. GetAssemblyBytes and GetAssemblyEndpoint
 * return null.
 */
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using Microsoft.OData.Client;
using Renlerio.Common;
using Renlerio.MPC.Utilities.DynamicServiceProxy;

namespace Example
{
    public class CustomerProxy : DynamicProxyBase<DataServiceContext>
    {
        public CustomerProxy(IServiceIdentifier identifier)
            : base(identifier, new NetworkCredential(), DynamicProxyBindingType.BasicHttpBinding)
        {
        }

        public DataServiceContext Container
        {
            // This is the same name listed in ClientTypeNames.
            get { return GetProxy("Demo.Container"); }
        }

        protected override string DynamicProxyAssemblyName
        {
            get { return "Demo.Proxy"; }
        }

        protected override string ODataQueryString
        {
            get { return null; }
        }

        protected override string ODataAuthorizationHeader
        {
            // This is the same string that Program gives the local ODataService as its expected
            // token.
            get { return "Bearer example"; }
        }

        protected override List<string> ClientTypeNames
        {
            get { return new List<string> { "Demo.Container" }; }
        }

        public override string ProxyIdentifier
        {
            get { return "Demo"; }
        }

        protected override string ServiceName
        {
            get { return "Demo"; }
        }

        protected override DynamicServiceType ServiceType
        {
            get { return DynamicServiceType.ODataService; }
        }

        protected override byte[] GetAssemblyBytes()
        {
            return null;
        }

        protected override EndpointAddress GetAssemblyEndpoint()
        {
            return null;
        }
    }
}
