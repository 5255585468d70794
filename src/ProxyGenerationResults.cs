/*
 * Carrier for a generated proxy: its loaded assembly, the raw assembly bytes, and the WCF binding
 * and endpoint address used to reach the service.
 */
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public class ProxyGenerationResults
    {
        public Assembly ProxyAssembly { get; set; }

        public byte[] AssemblyBytes { get; set; }

        public Binding ChannelBinding { get; set; }

        public EndpointAddress ChannelEndpoint { get; set; }
    }
}
