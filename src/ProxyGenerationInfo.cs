/*
 * Holds proxy generation settings as auto-properties with no logic of their own. Only CacheResult
 * gets a non-default start value: the constructor sets it to true. The collections therefore start
 * null and the other flags start false.
 */
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public class ProxyGenerationInfo
    {
        public ProxyGenerationInfo()
        {
            CacheResult = true;
        }

        public EndpointAddress MetadataAddress { get; set; }

        public NetworkCredential Credential { get; set; }

        public string ProxyId { get; set; }

        public MetadataExchangeClientMode MexClientMode { get; set; }

        public List<string> IncludeAssemblies { get; set; }

        public HashSet<string> UsedEntitySets { get; set; }

        public DynamicServiceType ServiceType { get; set; }

        public bool WriteToFile { get; set; }

        public bool CacheResult { get; set; }

        public bool GenerateAssemblyBytes { get; set; }
    }
}
