namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    using System;
    using System.CodeDom;
    using System.CodeDom.Compiler;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Security.Principal;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.Text;
    using System.Web.Services.Description;
    using System.Web.Services.Discovery;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using Renlerio.Common.Utility;
    using Microsoft.CSharp;

    public class DynamicProxyGenerator
    {
        #region Static members

        /// <summary>
        /// Maps keys from getProxyCacheKey to generation results; within this class entries are
        /// only added, overwritten or cleared all at once by ClearProxyDataCache, never removed one
        /// by one.
        /// </summary>
        private static CaseInsensitiveDictionary<ProxyGenerationResults> _cachedProxies = new CaseInsensitiveDictionary<ProxyGenerationResults>();

        /// <summary>
        /// Runs once before the type is first used, so the resolve handler is registered before any
        /// proxy is compiled or loaded.
        /// </summary>
        static DynamicProxyGenerator()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(assemblyResolve);
        }

        /// <summary>
        /// Compiled proxies reference this assembly through its file location (see getParamArgs).
        /// When the runtime asks for an assembly whose full name exactly equals this one's, the
        /// handler returns the copy already loaded. Any other name returns null, so the request
        /// goes on to other handlers or fails as usual.
        /// </summary>
        private static Assembly assemblyResolve(object sender, ResolveEventArgs args)
        {
            if (args.Name == Assembly.GetExecutingAssembly().GetName().FullName)
            {
                return Assembly.GetExecutingAssembly();
            }

            return null;
        }

        /// <summary>
        /// True when an entry exists for this address and id; it does not check whether the cached
        /// assembly still matches the live service.
        /// </summary>
        public static bool IsProxyCached(EndpointAddress metadataAddress, string proxyId)
        {
            ProxyGenerationResults cachedProxy = GetCachedProxy(metadataAddress, proxyId);
            return cachedProxy != null;
        }

        internal static ProxyGenerationResults GetCachedProxy(EndpointAddress metadataAddress, string proxyId)
        {
            // The key uses the absolute URI, so relative forms of the same address produce the
            // same key.
            string proxyCacheKey = getProxyCacheKey(metadataAddress.Uri.AbsoluteUri, proxyId);
            ProxyGenerationResults results = null;
            // TryGetValue leaves results null on a miss, so an absent key yields null.
            _cachedProxies.TryGetValue(proxyCacheKey, out results);

            if (results != null)
            {
                return results;
            }

            return null;
        }

        private static string getProxyCacheKey(string absoluteUri, string proxyId)
        {
            return absoluteUri + proxyId;
        }

        #endregion

        #region Events
        /// <summary>
        /// Raised by createProxyAssembly and createProxyAssemblyBytes with the unit about to be
        /// compiled, so subscribers can still change it.
        /// </summary>
        internal event EventHandler<BeforeCodeCompilationEventArgs> BeforeCodeCompilation;
        protected virtual void OnBeforeCodeCompilation(CodeCompileUnit codeCompileUnit)
        {
            // With no subscribers the delegate is null, and invoking it would throw.
            if (this.BeforeCodeCompilation != null)
                this.BeforeCodeCompilation(this, new BeforeCodeCompilationEventArgs(codeCompileUnit));
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Method to take a supplied proxy in the form of a byte[] array and create an Assembly from it for later use.
        /// This method will be used any time the caller prefers to handle proxy distribuition themselves.
        /// 
        /// IMPORTANT: When using a supplied proxy as a byte[] array you must be careful not to load an outdated
        /// proxy. It is the caller's responsibility to manage proxy distribution and validity.
        /// </summary>
        internal ProxyGenerationResults GenerateProxyFromBytes(EndpointAddress metadataAddress, string proxyId, byte[] assemblyBytes, DynamicProxyBindingType bindingType, bool cacheResult = true)
        {
            ProxyGenerationResults results = GetCachedProxy(metadataAddress, proxyId);

            results = new ProxyGenerationResults();
            // Loads the image from memory with no file path; a malformed image throws before
            // anything reaches the cache.
            results.ProxyAssembly = Assembly.Load(assemblyBytes);

            string proxyCacheKey = getProxyCacheKey(metadataAddress.Uri.AbsoluteUri, proxyId);
            // When caching, an existing entry under the same key is overwritten by this newly
            // loaded assembly.
            if (cacheResult)
            {
                AddProxyDataToCache(proxyCacheKey, results);
            }

            return results;
        }

        internal ProxyGenerationResults GenerateProxy(ProxyGenerationInfo proxyGenerationInfo)
        {
            // Any service type other than OData, including an unset one, reaches the WCF path
            // through the default label.
            switch (proxyGenerationInfo.ServiceType)
            {
                case DynamicServiceType.ODataService:
                    // IncludeAssemblies on the caller's object is created if missing and extended
                    // in place, so the caller sees the added paths afterwards.
                    if (proxyGenerationInfo.IncludeAssemblies == null)
                    {
                        proxyGenerationInfo.IncludeAssemblies = new List<string>();
                    }
                    proxyGenerationInfo.IncludeAssemblies.AddRange(
                        GetCurrentAssemblyPaths(new[] { "Microsoft.IdentityModel.dll", "Microsoft.OData.Client.dll", 
                            "Microsoft.OData.Core.dll", "Microsoft.OData.Edm.dll", "Microsoft.Spatial.dll" }));
                    return GenerateODataProxy(proxyGenerationInfo);
                case DynamicServiceType.WcfService:
                default:
                    return GenerateWCFProxy(proxyGenerationInfo);
            }
        }

        /// <summary>
        /// This methid will insure inclusion of all dependent assemblies by using the current loaded version.
        /// Without This method we risk receiving an invalid cast exception because the dependent dll was pulled in from a different folder location
        /// </summary>
        private List<string> GetCurrentAssemblyPaths(string[] assemblyNames)
        {
            List<string> locations = new List<string>();
            // Dynamic assemblies are skipped because reading Location on them throws
            // NotSupportedException.
            List<Assembly> loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToList();

            // Folder of this assembly's own file, the first place probed for a name that is not
            // already loaded.
            var codeDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            foreach (var assemblyName in assemblyNames)
            {
                var foundLoaded = false;

                //first look at loaded assemblies
                foreach (var assembly in loadedAssemblies)
                {
                    // Matches on the manifest module's file name, so requested names must carry
                    // the .dll extension, as the OData list does.
                    if (assembly.ManifestModule.Name.AreEqual(assemblyName))
                    {
                        Log.WriteDiagIf(3, "DynamicProxyGenerator, including dll: " + assembly.Location);
                        locations.Add(assembly.Location);
                        foundLoaded = true;
                        // Only the first loaded match is used for a name.
                        break;
                    }
                }

                // Probes in a fixed order: this assembly's folder, the application base folder,
                // then its bin subfolder, and the first existing file wins. If none exists the
                // bare file name is passed on for the compiler to resolve by itself.
                if (!foundLoaded)
                {
                    var codePath = Path.Combine(codeDir, assemblyName);
                    var appPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyName);
                    var appBinPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", assemblyName);

                    if (File.Exists(codePath))
                    {
                        Log.WriteDiagIf(3, "DynamicProxyGenerator, including dll with executing directory name path: " + codePath);
                        locations.Add(codePath);
                    }
                    else if (File.Exists(appPath))
                    {
                        Log.WriteDiagIf(3, "DynamicProxyGenerator, including dll with current domain directory name path: " + appPath);
                        locations.Add(appPath);
                    }
                    else if (File.Exists(appBinPath))
                    {
                        Log.WriteDiagIf(3, "DynamicProxyGenerator, including dll with current domain directory name paths bin: " + appBinPath);
                        locations.Add(appBinPath);
                    }
                    else
                    {
                        Log.WriteDiagIf(3, "DynamicProxyGenerator, including dll by name only because physical path could not be found: " + assemblyName);
                        locations.Add(assemblyName);
                    }
                }
            }

            // Holds one entry per requested name, in the order requested.
            return locations;
        }

        #endregion

        #region Private - Proxy Generation helper methods

        /// <summary>
        /// Always regenerates; the cache is never read here, only written when CacheResult is set.
        /// </summary>
        private ProxyGenerationResults GenerateODataProxy(ProxyGenerationInfo proxyGenerationInfo)
        {
            EndpointAddress metadataAddress = proxyGenerationInfo.MetadataAddress;
            string proxyId = proxyGenerationInfo.ProxyId;
            ProxyGenerationResults results = null;

            Log.WriteDiagIf(1, "Regenerating Proxy from OData Metadata.");

            var proxyCacheKey = getProxyCacheKey(metadataAddress.Uri.AbsoluteUri, proxyId);

            results = new ProxyGenerationResults();

            ODataProxyGenerator pGen = new ODataProxyGenerator();
            // Turns the metadata address and the chosen entity sets into C# source text, which is
            // compiled as a snippet rather than as a CodeDOM graph.
            string text = pGen.TransformText(metadataAddress.ToString(),proxyGenerationInfo.UsedEntitySets);

            CodeSnippetCompileUnit compileUnit = new CodeSnippetCompileUnit(text);

            // Selects the v4.0 C# compiler for CodeDOM compilation.
            Dictionary<string, string> providerOptions = new Dictionary<string, string>
			{
				{ "CompilerVersion", "v4.0" }
			};

            CodeDomProvider codeDomProvider = new CSharpCodeProvider(providerOptions);

            // Only one of AssemblyBytes and ProxyAssembly is filled; the other keeps its default.
            if (proxyGenerationInfo.GenerateAssemblyBytes)
            {
                results.AssemblyBytes = createProxyAssemblyBytes(compileUnit, codeDomProvider, proxyGenerationInfo.IncludeAssemblies);
            }
            else
            {
                results.ProxyAssembly = createProxyAssembly(compileUnit, codeDomProvider, proxyGenerationInfo.IncludeAssemblies);
            }


            if (proxyGenerationInfo.CacheResult)
            {
                AddProxyDataToCache(proxyCacheKey, results);
            }

            return results;

        }

        /// <summary>
        /// Like the OData path, it regenerates without reading the cache first.
        /// </summary>
        private ProxyGenerationResults GenerateWCFProxy(ProxyGenerationInfo proxyGenerationInfo)
        {
            EndpointAddress metadataAddress = proxyGenerationInfo.MetadataAddress;
            string proxyId = proxyGenerationInfo.ProxyId;
            ProxyGenerationResults results = null;

            Log.WriteDiagIf(1, "Regenerating Proxy from WSDL.");

            var proxyCacheKey = getProxyCacheKey(metadataAddress.Uri.AbsoluteUri, proxyId);

            results = new ProxyGenerationResults();

            // Download and the type check run first, so undefined schema types raise
            // ArgumentException before any code is generated.
            MetadataSet metaData = getServiceMetadata(metadataAddress, proxyGenerationInfo.MexClientMode, proxyGenerationInfo.Credential);

            // This one unit is shared by both serializer importers and the contract generator, so
            // data types and service contracts end up in a single compilation.
            CodeCompileUnit compileUnit = new CodeCompileUnit();

            Dictionary<string, string> providerOptions = new Dictionary<string, string>
			{
				{ "CompilerVersion", "v4.0" }
			};
            CodeDomProvider codeDomProvider = new CSharpCodeProvider(providerOptions);

            // Import state has to be in place before ImportAllEndpoints and ImportAllContracts
            // run, since the importer reads it during those calls.
            WsdlImporter wsdlImporter = new WsdlImporter(metaData);
            AddStateForDataContractSerializerImport(wsdlImporter, compileUnit, codeDomProvider);
            AddStateForXmlSerializerImport(wsdlImporter, compileUnit, codeDomProvider);
            ServiceContractGenerator serviceContractGenerator = new ServiceContractGenerator(compileUnit);

            IList<ServiceEndpoint> endpoints = wsdlImporter.ImportAllEndpoints();

            // Only the first imported endpoint is recorded; with none, ChannelEndpoint and
            // ChannelBinding stay unset.
            if (endpoints.Count > 0)
            {
                results.ChannelEndpoint = endpoints[0].Address;
                results.ChannelBinding = endpoints[0].Binding;
            }

            foreach (ContractDescription contractDescription in wsdlImporter.ImportAllContracts())
            {
                // Each contract's interface and client types are written into the shared compile
                // unit.
                serviceContractGenerator.GenerateServiceContractType(contractDescription);
            }

            // Any error recorded by the generator stops the process with a
            // ProxyGenerationException before compilation.
            if (serviceContractGenerator.Errors.Count != 0)
            {
                throw new ProxyGenerationException(string.Format("{0} errors during the metadata code compilation: {1}",
                           serviceContractGenerator.Errors.Count,
                           getFormattedCompilerErrorMessages(serviceContractGenerator.Errors)));
            }

            if (proxyGenerationInfo.GenerateAssemblyBytes)
            {
                // TargetCompileUnit is the unit given to the generator's constructor, now holding
                // both the imported types and the contracts.
                results.AssemblyBytes = createProxyAssemblyBytes(serviceContractGenerator.TargetCompileUnit, codeDomProvider, proxyGenerationInfo.IncludeAssemblies);
            }
            else
            {
                results.ProxyAssembly = createProxyAssembly(serviceContractGenerator.TargetCompileUnit, codeDomProvider, proxyGenerationInfo.IncludeAssemblies);
            }


            if (proxyGenerationInfo.CacheResult)
            {
                AddProxyDataToCache(proxyCacheKey, results);
            }

            return results;
        }

        /// <summary>
        /// Use this method to clear the entire cache of previously generated proxies
        /// </summary>
        public static void ClearProxyDataCache()
        {
            // Affects every instance because the cache is static; assemblies already loaded stay
            // loaded in the AppDomain.
            _cachedProxies.Clear();
        }

        private static void AddProxyDataToCache(string proxyIdentifier, ProxyGenerationResults results)
        {
            // Inserts or overwrites, so the last result stored under a key wins.
            if (!_cachedProxies.ContainsKey(proxyIdentifier))
                _cachedProxies.Add(proxyIdentifier, results);
            else
                _cachedProxies[proxyIdentifier] = results;
        }

        private void AddStateForXmlSerializerImport(
        WsdlImporter importer,
        CodeCompileUnit codeCompileUnit,
        CodeDomProvider codeDomProvider)
        {
            // Generated XML types go into the same compile unit, through the same provider, as the
            // data contract types.
            XmlSerializerImportOptions xmlOptions = new XmlSerializerImportOptions(codeCompileUnit);

            xmlOptions.CodeProvider = codeDomProvider;
            xmlOptions.WebReferenceOptions = new WebReferenceOptions();
            // Generated XML types expose properties rather than public fields and carry explicit
            // Order values on their serialization attributes.
            xmlOptions.WebReferenceOptions.CodeGenerationOptions = CodeGenerationOptions.GenerateProperties |
                                                                     CodeGenerationOptions.GenerateOrder;

            // These extensions let schemas that describe DataSets import as DataSet types.
            xmlOptions.WebReferenceOptions.SchemaImporterExtensions.Add(typeof(System.Data.Design.TypedDataSetSchemaImporterExtension).AssemblyQualifiedName);
            xmlOptions.WebReferenceOptions.SchemaImporterExtensions.Add(typeof(System.Data.DataSetSchemaImporterExtension).AssemblyQualifiedName);

            // State is keyed by type, so calling this twice on the same importer throws on the
            // duplicate key.
            importer.State.Add(typeof(XmlSerializerImportOptions), xmlOptions);
        }

        private void AddStateForDataContractSerializerImport(
          WsdlImporter importer,
          CodeCompileUnit codeCompileUnit,
          CodeDomProvider codeDomProvider)
        {
            // ImportXmlType makes the importer also take schema types that do not fit the data
            // contract model instead of rejecting them.
            XsdDataContractImporter xsdDataContractImporter = new XsdDataContractImporter(codeCompileUnit);
            xsdDataContractImporter.Options = new System.Runtime.Serialization.ImportOptions();
            xsdDataContractImporter.Options.ImportXmlType = true;
            xsdDataContractImporter.Options.CodeProvider = codeDomProvider;
            importer.State.Add(typeof(XsdDataContractImporter), xsdDataContractImporter);

            // Disable ServiceContactGenerator's automatic support for DataSet and
            // ignore the type SerializableAttribute
            foreach (IWsdlImportExtension extension in importer.WsdlImportExtensions)
            {
                // Only extensions of this importer type are switched off; every other import
                // extension stays active.
                DataContractSerializerMessageContractImporter dataContractImporter = extension as DataContractSerializerMessageContractImporter;
                if (dataContractImporter != null) { dataContractImporter.Enabled = false; }
            }
        }

        private MetadataSet getServiceMetadata(EndpointAddress metadataAddress, MetadataExchangeClientMode mexClientMode, NetworkCredential credential)
        {
            DiscoveryClientProtocol dcp = new DiscoveryClientProtocol();
            dcp.AllowAutoRedirect = true;
            // UseDefaultCredentials is set before Credentials is assigned, so the supplied
            // credential is the value left in place.
            dcp.UseDefaultCredentials = true;
            dcp.Credentials = credential;

            Log.WriteDiagIf(1, "Accessing discovery enpoint.");
            // Fetches whatever document sits at the address; ResolveAll then downloads the
            // documents it references into dcp.Documents.
            dcp.DiscoverAny(metadataAddress.Uri.AbsoluteUri);

            Log.WriteDiagIf(1, "Resolving all references.");
            dcp.ResolveAll();

            Log.WriteDiagIf(1, "Aggregating metadata.");
            Collection<MetadataSection> metadataSections = new Collection<MetadataSection>();
            foreach (object document in dcp.Documents.Values)
            {
                // Discovery documents only list references, which ResolveAll has already followed,
                // so they add no metadata section.
                if (document is DiscoveryDocument) { continue; }
                AddDocumentToResults(document, metadataSections);
            }
            MetadataSet metaData = new MetadataSet(metadataSections);

            // The set is written to text and reparsed only so the type check can use LINQ to XML;
            // the object returned is the original set.
            StringBuilder sb = new StringBuilder();
            using (TextWriter tw = new StringWriter(sb))
            using (XmlWriter writer = new XmlTextWriter(tw))
            {
                metaData.WriteTo(writer);
            }
            XElement xMetaData = XElement.Parse(sb.ToString());

            CheckForMissingTypes(xMetaData);

            return metaData;
        }

        /// <summary>
        /// Custom MetaData "Fixer", checks for any missing types, and throws exception that outlines the issue. 
        /// New Types should be added here, note that many of the primitive types are added already.
        /// </summary>
        private void CheckForMissingTypes(XElement xMetaData)
        {
            string xsdNamespace = "http://www.w3.org/2001/XMLSchema";
            foreach (var attr in xMetaData.Attributes())
            {
                // Uses the first root attribute whose local name ends in "xsd", such as an
                // xmlns:xsd declaration, and takes its value as the schema namespace; otherwise
                // the default is kept.
                if (attr.Name.LocalName.EndsWith("xsd", StringComparison.InvariantCultureIgnoreCase))
                {
                    xsdNamespace = attr.Value;
                    break;
                }
            }

            // Uses the default comparer, so a reference must match a known name in exact case.
            HashSet<string> allTypes = new HashSet<string>();

            //Add all known Types to reference list
            allTypes.Add("string");
            allTypes.Add("int");
            allTypes.Add("date");
            allTypes.Add("dateTime");
            allTypes.Add("long");
            allTypes.Add("boolean");
            allTypes.Add("anyType");
            allTypes.Add("anyURI");
            allTypes.Add("base64Binary");
            allTypes.Add("byte");
            allTypes.Add("decimal");
            allTypes.Add("double");
            allTypes.Add("float");
            allTypes.Add("QName");
            allTypes.Add("short");
            allTypes.Add("unsignedByte");
            allTypes.Add("unsignedInt");
            allTypes.Add("unsignedLong");
            allTypes.Add("unsignedShort");
            // Named simple and complex types from every embedded schema join the known names,
            // whatever their target namespace.
            foreach (XElement xSimpleType in xMetaData.Descendants("{" + xsdNamespace + "}simpleType"))
            {
                XAttribute xSimpleTypeNameAttr = xSimpleType.Attribute("name");
                if (xSimpleTypeNameAttr != null)
                {
                    allTypes.Add(xSimpleTypeNameAttr.Value);
                }
            }

            //Add all complexTypes (These are unlikely to be "missing")
            foreach (XElement xComplexType in xMetaData.Descendants("{" + xsdNamespace + "}complexType"))
            {
                XAttribute xTypeNameAttr = xComplexType.Attribute("name");
                if (xTypeNameAttr != null)
                {
                    allTypes.Add(xTypeNameAttr.Value);
                }
            }

            //Get all missing types
            HashSet<string> missingTypes = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (XElement type in xMetaData.Descendants("{" + xsdNamespace + "}element"))
            {
                XAttribute xTypeAttr = type.Attribute("type");
                if (xTypeAttr != null)
                {
                    string t = xTypeAttr.Value;
                    // Drops the prefix up to the first colon: "tns:Order" becomes "Order", and
                    // "string" with no colon gives IndexOf -1, so the substring starts at 0 and
                    // the name is unchanged.
                    t = t.Substring(t.IndexOf(":") + 1);
                    if (!allTypes.Contains(t))
                    {
                        //Missing type!
                        missingTypes.Add(t);
                    }
                }
            }

            // All missing names are gathered first so a single exception lists every one, one per
            // line.
            if (missingTypes.Any())
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("Unable to generate service reference, the following types are referenced but never defined:");
                foreach (string t in missingTypes)
                {
                    sb.AppendLine(t);
                }
                throw new ArgumentException(sb.ToString());
            }
        }

        private void AddDocumentToResults(object document, Collection<MetadataSection> results)
        {
            // Each document lands in exactly one branch, tested in this order.
            System.Web.Services.Description.ServiceDescription serviceDescription = document as System.Web.Services.Description.ServiceDescription;
            System.Xml.Schema.XmlSchema schema = document as System.Xml.Schema.XmlSchema;
            XmlElement policyElement = document as XmlElement;

            if (serviceDescription != null)
            {
                results.Add(MetadataSection.CreateFromServiceDescription(serviceDescription));
            }
            else if (schema != null)
            {
                results.Add(MetadataSection.CreateFromSchema(schema));
            }
            else if (policyElement != null && policyElement.LocalName == "Policy")
            {
                // A policy element becomes a policy section with no identifier.
                results.Add(MetadataSection.CreateFromPolicy(policyElement, null));
            }
            else
            {
                // Any other document is passed through as raw metadata with no dialect set.
                MetadataSection passThroughSection = new MetadataSection();
                passThroughSection.Metadata = document;
                results.Add(passThroughSection);
            }
        }

        private Assembly createProxyAssembly(CodeCompileUnit code, CodeDomProvider codeDomProvider, List<string> includeAssemblies)
        {
            // Subscribers run before the reference list is built and compilation starts, so their
            // changes to the unit are compiled.
            OnBeforeCodeCompilation(code);
            string[] paramArgs = getParamArgs(includeAssemblies);
            // The unit, provider and reference list go to CompilationUtil, which returns the
            // loaded assembly.
            return CompilationUtil.CompileAndReturnAssembly(code, codeDomProvider, paramArgs);
        }

        private byte[] createProxyAssemblyBytes(CodeCompileUnit code, CodeDomProvider codeDomProvider, List<string> includeAssemblies)
        {
            OnBeforeCodeCompilation(code);
            string[] paramArgs = getParamArgs(includeAssemblies);
            // Same references and event as createProxyAssembly, but the result is the compiled
            // image as bytes.
            return CompilationUtil.GetCompiledAssemblyBytes(code, codeDomProvider, paramArgs);
        }

        private string[] getParamArgs(List<string> includeAssemblies)
        {
            // Fixed framework references plus this assembly's own location, so generated code can
            // use types defined here.
            List<string> AssemblyList = new List<string> { "mscorlib.dll",
                                                           "System.ServiceModel.dll",
                                                           "System.Web.Services.dll",
                                                           "System.Runtime.dll",
                                                           "System.Runtime.Serialization.dll",
                                                           "System.dll",
                                                           "System.Xml.dll",
                                                           "System.Data.dll",
                                                           "System.Core.dll",
                                                           Assembly.GetExecutingAssembly().Location };

            // A null list adds nothing; entries are appended after the fixed ones without removing
            // duplicates.
            if (includeAssemblies != null)
            {
                AssemblyList.AddRange(includeAssemblies);
            }

            return AssemblyList.ToArray();
        }

        private string getFormattedCompilerErrorMessages(IList compilerErrorCollection)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (CompilerError compilerError in compilerErrorCollection)
            {
                // One line per error as number, colon, text; for example CS0246 with text "Type
                // not found" gives "CS0246:Type not found" followed by Environment.NewLine.
                stringBuilder.AppendFormat("{0}:{1}{2}", compilerError.ErrorNumber, compilerError.ErrorText, Environment.NewLine);
            }

            return stringBuilder.ToString();
        }

        #endregion
    }
}
