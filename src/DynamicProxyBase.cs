/*
 * Builds and caches client proxies for a remote service that is either WCF or OData, typed as
 * TProxyInterface. GenerateProxy runs once per instance and obtains the generated proxy assembly
 * in one of three ways: from the generator's cache, from stored assembly bytes supplied by a
 * derived class, or by generating it from service metadata. For WCF it then checks and tunes the
 * channel binding. GetProxy and initializeProxy create one proxy per client type name on demand
 * under a lock and keep it in _proxies. Dispose closes every proxy that is a communication object.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Renlerio.Common;
using Renlerio.Common.Utility;
using Microsoft.OData.Client;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    /// <summary>
    /// Derived classes supply the service name, proxy identifier, client type names and OData
    /// settings, and may override how stored assembly bytes and their endpoint are found.
    /// </summary>
    public abstract class DynamicProxyBase<TProxyInterface> : IDisposable
    {
        #region Fields

        /// <summary>
        /// Serialises proxy creation in initializeProxy so two threads cannot both add the same
        /// client type name.
        /// </summary>
        private readonly object _proxySyncRoot = new object();

        /// <summary>
        /// Decides which binding getBinding builds and which check GenerateProxy applies to the
        /// generated binding.
        /// </summary>
        private DynamicProxyBindingType _bindingType;
        /// <summary>
        /// Stays null until GenerateProxy runs for a WCF service; it is then the checked, tuned
        /// binding passed to each WCF client constructor.
        /// </summary>
        private Binding _binding;

        /// <summary>
        /// Both collections are handed to the generator unchanged; entity set names are compared
        /// ignoring case.
        /// </summary>
        protected List<string> _includeAssemblies = new List<string>();
        protected HashSet<string> _usedEntitySets = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Null until GenerateProxy succeeds; it then holds the proxy assembly, channel binding and
        /// endpoint that CreateProxy uses.
        /// </summary>
        private ProxyGenerationResults _generationResults;
        /// <summary>
        /// One proxy per client type name, filled by CreateProxy and closed by Dispose.
        /// </summary>
        private CaseInsensitiveDictionary<TProxyInterface> _proxies = new CaseInsensitiveDictionary<TProxyInterface>();

        #endregion Fields

        /// <summary>
        /// Only stores its arguments; no metadata is fetched and nothing is generated until a proxy
        /// or the assembly is first requested.
        /// </summary>
        protected DynamicProxyBase(IServiceIdentifier identifier, NetworkCredential credential, DynamicProxyBindingType bindingType)
        {
            Identifier = identifier;
            Credential = credential;
            this._bindingType = bindingType;
        }

        #region Destructors and Dispose Patterns

        ~DynamicProxyBase()
        {
            // With false nothing is released, because proxies are only closed on the disposing
            // path.
            Dispose(false);
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);

            Dispose(true);
        }

        /// <summary>
        /// For each proxy, Close is tried first; on a communication or timeout failure it is
        /// aborted instead, and any other exception aborts that proxy and is rethrown.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (TProxyInterface proxy in _proxies.Values)
                {
                    var value = proxy as ICommunicationObject;
                    if (value != null)
                    {
                        //https://msdn.microsoft.com/en-us/library/aa355056(v=vs.110).aspx
                        try
                        {
                            value.Close();
                        }
                        catch (CommunicationException)
                        {
                            value.Abort();
                        }
                        catch (TimeoutException)
                        {
                            value.Abort();
                        }
                        catch (Exception)
                        {
                            value.Abort();
                            throw;
                        }
                    }
                }
            }
        }

        #endregion

        protected IServiceIdentifier Identifier { get; set; }

        protected NetworkCredential Credential { get; set; }

        protected abstract string DynamicProxyAssemblyName { get; }

        /// <summary>
        /// Reading this property triggers generation on first use, so it can fetch metadata or
        /// compile code.
        /// </summary>
        public System.Reflection.Assembly DynamicProxyAssembly
        {
            get
            {
                GenerateProxy();
                return _generationResults.ProxyAssembly;
            }
        }

        protected abstract string ODataQueryString { get; }

        protected abstract string ODataAuthorizationHeader { get; }

        protected abstract List<string> ClientTypeNames { get; }

        public abstract string ProxyIdentifier { get; }

        protected abstract string ServiceName { get; }

        protected abstract DynamicServiceType ServiceType { get; }

        /// <summary>
        /// Only asks the generator's cache, keyed by the service URL and proxy id; it never
        /// generates anything.
        /// </summary>
        public static bool IsProxyCached(IServiceIdentifier identifier, string serviceName, string proxyId)
        {
            EndpointAddress endpointAddress = new EndpointAddress(identifier.GetWebServiceUrl(serviceName));
            return DynamicProxyGenerator.IsProxyCached(endpointAddress, proxyId);
        }

        public void GenerateProxy()
        {
            // The null check makes the whole method a one-time step per instance; later calls
            // return at once.
            if (_generationResults == null)
            {
                EndpointAddress metadataAddress = new EndpointAddress(Identifier.GetWebServiceUrl(ServiceName));
                // The cache is keyed by the metadata address plus ProxyIdentifier, so two
                // subclasses with different identifiers for the same URL keep separate assemblies.
                _generationResults = DynamicProxyGenerator.GetCachedProxy(metadataAddress, ProxyIdentifier);

                if (_generationResults == null)
                {
                    Log.WriteDiagIf(LogSwitch.CloudIntegration, "Proxy not cached, now generating.");
                    var generator = new DynamicProxyGenerator();
                    generator.BeforeCodeCompilation += OnBeforeCodeCompilation;
                    // The base implementations of these two methods throw, so a derived class that
                    // does not override them gets NotImplementedException whenever the proxy is
                    // not already cached.
                    byte[] assemblyBytes = GetAssemblyBytes();
                    EndpointAddress endpointAddress = GetAssemblyEndpoint();

                    // Stored bytes are used only when both bytes and endpoint are present;
                    // otherwise the proxy is generated from the service metadata.
                    if (assemblyBytes != null && endpointAddress != null)
                    {
                        Log.WriteDiagIf(LogSwitch.CloudIntegration, "Loading Dynamic Proxy from Database.");
                        _generationResults = generator.GenerateProxyFromBytes(metadataAddress, ProxyIdentifier, assemblyBytes, _bindingType, true);
                        // Stored bytes carry no binding, so a default binding of the configured
                        // type is attached before the WCF check below inspects it.
                        _generationResults.ChannelBinding = getBinding();
                        _generationResults.ChannelEndpoint = endpointAddress;
                    }
                    else
                    {
                        var proxyGenerationInfo = new ProxyGenerationInfo();
                        proxyGenerationInfo.MetadataAddress = metadataAddress;
                        proxyGenerationInfo.Credential = Credential;
                        proxyGenerationInfo.ProxyId = ProxyIdentifier;
                        proxyGenerationInfo.MexClientMode = MetadataExchangeClientMode.HttpGet;
                        proxyGenerationInfo.IncludeAssemblies = _includeAssemblies;
                        proxyGenerationInfo.UsedEntitySets = _usedEntitySets;
                        proxyGenerationInfo.ServiceType = ServiceType;
                        _generationResults = generator.GenerateProxy(proxyGenerationInfo);
                    }
                }

                // OData services skip this block and leave _binding null, since their clients are
                // built from a Uri only.
                if (ServiceType == DynamicServiceType.WcfService)
                {
                    switch (_bindingType)
                    {
                        case DynamicProxyBindingType.BasicHttpBinding:
                            _binding = getBasicHttpBinding(_generationResults);
                            break;
                        case DynamicProxyBindingType.NetTcpBinding:
                            _binding = getNetTcpBinding(_generationResults);
                            break;
                    }

                    // This is reached when _bindingType matches neither case; a mismatched binding
                    // already throws inside the helper methods.
                    if (_binding == null)
                    {
                        throw new InvalidOperationException(string.Format("Binding of type '{0}' are currently not supported", _generationResults.ChannelBinding.GetType().Name));
                    }
                }
            }
        }

        protected void CreateProxy(string clientTypeName)
        {
            if (_generationResults == null)
            {
                GenerateProxy();
            }

            // The lookup ignores case and throws when the type is missing, so a wrong client type
            // name fails here rather than returning null.
            Type clientType = _generationResults.ProxyAssembly.GetType(clientTypeName, true, true);

            TProxyInterface proxyReference;

            switch (ServiceType)
            {
                case DynamicServiceType.ODataService:

                    // OData clients are built with the service URL as their only constructor
                    // argument.
                    proxyReference = (TProxyInterface)Activator.CreateInstance(clientType, new object[] { new Uri(Identifier.GetWebServiceUrl(ServiceName)) });

                    // The headers and query string are only attached when the generated client
                    // derives from DataServiceContext.
                    var dataServiceContext = proxyReference as DataServiceContext;
                    if (dataServiceContext != null)
                    {
                        ApplyAuthorizationHeader(dataServiceContext);
                        ApplyBuildRequest(dataServiceContext);
                    }

                    // Dictionary Add throws on a duplicate name, which is why initializeProxy
                    // checks for an existing entry before calling here.
                    _proxies.Add(clientTypeName, proxyReference);

                    break;

                case DynamicServiceType.WcfService:

                // WcfService falls through to default, so any service type other than OData is
                // treated as WCF.
                default://Use WCF Service

                    var endpoint = _generationResults.ChannelEndpoint;
                    Log.WriteDiagIf(LogSwitch.WebServices, "Checking if identity is present on endpoint");
                    // With no identity in the endpoint, an SPN identity is built from the user
                    // name and host; for example user "svc" and host "app01" give "svc@app01".
                    if (endpoint.Identity == null)
                    {
                        Log.WriteDiagIf(LogSwitch.WebServices, "No identity information found, generating identity from user domain and server name");
                        endpoint = getEndpoint(Credential, endpoint);
                    }

                    // Generated WCF clients are expected to have a constructor taking a Binding
                    // and an EndpointAddress, in that order.
                    proxyReference = (TProxyInterface)Activator.CreateInstance(clientType, new object[] { _binding, endpoint });

                    // The properties are looked up by reflection because the client type is only
                    // known at run time; indexing [0] throws if the member is absent.
                    PropertyInfo clientCredentialsProperty = (PropertyInfo)clientType.GetMember("ClientCredentials", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty)[0];
                    var clientCredentials = (ClientCredentials)clientCredentialsProperty.GetValue(proxyReference, null);
                    clientCredentials.Windows.ClientCredential = Credential;
                    clientCredentials.Windows.AllowNtlm = true;
                    // Windows credentials are sent with NTLM allowed and impersonation permitted
                    // on the server side.
                    clientCredentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;

                    PropertyInfo channelProperty = (PropertyInfo)clientType.GetMember("InnerChannel", BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty)[0];
                    var clientChannel = channelProperty.GetValue(proxyReference, null) as IClientChannel;
                    if (clientChannel != null)
                    {
                        // Each call may run up to 15 minutes before timing out; a channel of
                        // another type keeps its default.
                        clientChannel.OperationTimeout = new TimeSpan(0, 15, 0);
                    }

                    _proxies.Add(clientTypeName, proxyReference);
                    
                    break;
            }
        }

        /// <summary>
        /// Both branches log each request; when a query string is set, it is appended to every
        /// request that does not already contain it.
        /// </summary>
        private void ApplyBuildRequest(DataServiceContext dataServiceContext)
        {
            if (string.IsNullOrEmpty(ODataQueryString))
            {
                dataServiceContext.BuildingRequest += (sender, eventArgs) =>
                {
                    Log.WriteDiagIf(LogSwitch.CloudIntegration, string.Format("Method: {0}, Query: {1}", eventArgs.Method, eventArgs.RequestUri.AbsoluteUri));
                };
            }
            else
            {
                dataServiceContext.BuildingRequest += (sender, eventArgs) =>
                                                      {
                                                          if (!eventArgs.RequestUri.Query.Contains(ODataQueryString))
                                                          {
                                                              // A URI that already has a query gets "&": a request
                                                              // ending in Set?$top=5 becomes Set?$top=5&a=1 for a
                                                              // query string of a=1, while one ending in Set
                                                              // becomes Set?a=1.
                                                              if (eventArgs.RequestUri.AbsoluteUri.Contains("?"))
                                                              {
                                                                  eventArgs.RequestUri = new Uri(eventArgs.RequestUri.AbsoluteUri + "&" + ODataQueryString);
                                                              }
                                                              else
                                                              {
                                                                  var uri = new Uri(eventArgs.RequestUri.AbsoluteUri + "?" + ODataQueryString);
                                                                  eventArgs.RequestUri = uri;
                                                              }
                                                          }

                                                          Log.WriteDiagIf(LogSwitch.CloudIntegration, string.Format("Method: {0}, Query: {1}", eventArgs.Method, eventArgs.RequestUri.AbsoluteUri));
                                                      };
            }
        }

        private void ApplyAuthorizationHeader(DataServiceContext dataServiceContext)
        {
            // With no header value configured no handler is attached, so requests go out without
            // an Authorization header.
            if (string.IsNullOrEmpty(ODataAuthorizationHeader))
            {
                return;
            }

            dataServiceContext.SendingRequest2 += (sender, eventArgs) =>
            {
                // The property is read again on every request, so a derived class may return a
                // changing value such as a refreshed token.
                eventArgs.RequestMessage.SetHeader("Authorization", ODataAuthorizationHeader);
            };
        }

        private static EndpointAddress getEndpoint(NetworkCredential creds, EndpointAddress defaultEndpointAddress)
        {
            SpnEndpointIdentity identity = null;
            // When either the user name or the host is empty the identity stays null, and the
            // endpoint is rebuilt with no identity and no headers.
            if (!string.IsNullOrEmpty(creds.UserName) && !string.IsNullOrEmpty(defaultEndpointAddress.Uri.DnsSafeHost))
            {
                identity = new SpnEndpointIdentity(string.Format("{0}@{1}", creds.UserName, defaultEndpointAddress.Uri.DnsSafeHost));
            }

            return new EndpointAddress(defaultEndpointAddress.Uri, identity, new AddressHeaderCollection());
        }

        /// <summary>
        /// Anything other than BasicHttpBinding yields a NetTcpBinding.
        /// </summary>
        private Binding getBinding()
        {
            if (_bindingType == DynamicProxyBindingType.BasicHttpBinding)
            {
                return new BasicHttpBinding();
            }

            return new NetTcpBinding();
        }

        /// <summary>
        /// Throws when the generated binding is not a BasicHttpBinding, naming what was found or
        /// "(null)", and otherwise raises the message size, buffer size and reader quotas to their
        /// maximums.
        /// </summary>
        private Binding getBasicHttpBinding(ProxyGenerationResults results)
        {
            var binding = results.ChannelBinding as BasicHttpBinding;
            if (binding == null)
            {
                string name = "(null)";
                string type = "(null)";
                if (results.ChannelBinding != null)
                {
                    name = results.ChannelBinding.Name;
                    type = results.ChannelBinding.GetType().Name;
                }

                throw new InvalidOperationException(string.Format("BasicHttpBinding expected but a different binding was detected ({0} of type {1}).", name, type));
            }

            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;

            return binding;
        }

        /// <summary>
        /// Besides lifting the size limits, this forces transport security with Windows credentials
        /// and encrypt-and-sign protection, and sets the message credential type to Windows.
        /// </summary>
        private Binding getNetTcpBinding(ProxyGenerationResults results)
        {
            var binding = results.ChannelBinding as NetTcpBinding;
            if (binding == null)
            {
                string name = "(null)";
                string type = "(null)";
                if (results.ChannelBinding != null)
                {
                    name = results.ChannelBinding.Name;
                    type = results.ChannelBinding.GetType().Name;
                }

                throw new InvalidOperationException(string.Format("NetTcpBinding expected but a different binding was detected ({0} of type {1}).", name, type));
            }

            binding.Security.Mode = SecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Windows;
            binding.Security.Transport.ProtectionLevel = ProtectionLevel.EncryptAndSign;
            binding.Security.Message.ClientCredentialType = MessageCredentialType.Windows;

            binding.MaxReceivedMessageSize = int.MaxValue;
            binding.MaxBufferPoolSize = int.MaxValue;
            binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max;

            return binding;
        }

        /// <summary>
        /// Runs before the generated code is compiled; making each client class implement
        /// TProxyInterface is what lets CreateProxy cast the instance it creates.
        /// </summary>
        protected virtual void OnBeforeCodeCompilation(object sender, BeforeCodeCompilationEventArgs e)
        {
            if (e.CodeCompileUnit.Namespaces.Count > 0)
            {
                foreach (CodeNamespace ns in e.CodeCompileUnit.Namespaces)
                {
                    foreach (var clientTypeName in ClientTypeNames)
                    {
                        // A namespace that lacks this client type is skipped for the base type,
                        // but the System import check below still runs for it.
                        CodeTypeDeclaration typeDeclaration = CodeUnitUtil.GetProxyClientTypeDeclaration(ns.Types, clientTypeName);
                        if (typeDeclaration != null)
                        {
                            //Link to the interface class
                            typeDeclaration.BaseTypes.Add(typeof(TProxyInterface));
                        }

                        //#
                        //# CR2016-007 - add the System namespace to avoid ambiguous reference on Uri classes
                        //#
                        bool alreadyImported = false;
                        // The scan stops at the first import equal to System, so the import is
                        // added at most once per namespace.
                        foreach (var import in ns.Imports)
                        {
                            var namespaceImport = import as CodeNamespaceImport;
                            if (namespaceImport != null && namespaceImport.Namespace.AreEqual("System"))
                            {
                                alreadyImported = true;
                                break;
                            }
                        }

                        if (!alreadyImported)
                        {
                            ns.Imports.Add(new CodeNamespaceImport("System"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Derived classes override this and GetAssemblyEndpoint to load a proxy from stored bytes;
        /// returning null from either falls back to generation.
        /// </summary>
        protected virtual byte[] GetAssemblyBytes()
        {
            throw new NotImplementedException("Get assembly bytes is not implemented.");
        }

        protected virtual EndpointAddress GetAssemblyEndpoint()
        {
            throw new NotImplementedException("Get assembly endpoint is not implemented.");
        }

        /// <summary>
        /// Always generates a new proxy with the instance settings, writing it to file and
        /// producing assembly bytes, without caching the result and without changing
        /// _generationResults.
        /// </summary>
        public ProxyGenerationResults GetProxyGenerationResults()
        {
            var generator = new DynamicProxyGenerator();
            generator.BeforeCodeCompilation += OnBeforeCodeCompilation;

            EndpointAddress metadataAddress = new EndpointAddress(Identifier.GetWebServiceUrl(ServiceName));

            var proxyGenerationInfo = new ProxyGenerationInfo();
            proxyGenerationInfo.MetadataAddress = metadataAddress;
            proxyGenerationInfo.Credential = Credential;
            proxyGenerationInfo.ProxyId = ProxyIdentifier;
            proxyGenerationInfo.MexClientMode = MetadataExchangeClientMode.HttpGet;
            proxyGenerationInfo.IncludeAssemblies = _includeAssemblies;
            proxyGenerationInfo.UsedEntitySets = _usedEntitySets;
            proxyGenerationInfo.WriteToFile = true;
            proxyGenerationInfo.CacheResult = false;
            proxyGenerationInfo.GenerateAssemblyBytes = true;
            proxyGenerationInfo.ServiceType = ServiceType;

            var generationResults = generator.GenerateProxy(proxyGenerationInfo);
            return generationResults;
        }

        /// <summary>
        /// Returns the same instance for the same client type name on every call after the first.
        /// </summary>
        protected virtual TProxyInterface GetProxy(string clientTypeName)
        {
            initializeProxy(clientTypeName);
            return _proxies[clientTypeName];
        }

        private void initializeProxy(string clientTypeName)
        {
            // This first check without the lock keeps the common case of an existing proxy cheap;
            // the second check under the lock stops a racing thread from creating a duplicate,
            // which Add would reject.
            if (_proxies.ContainsKey(clientTypeName))
            {
                return;
            }

            lock (_proxySyncRoot)
            {
                if (_proxies.ContainsKey(clientTypeName))
                {
                    return;
                }

                CreateProxy(clientTypeName);
            }
        }
    }
}
