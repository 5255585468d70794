/*
 * Tests that a proxy built from stored assembly bytes can call a live WCF service. The test
 * compiles ClientSource into bytes and hosts CalculatorService over BasicHttpBinding at a loopback
 * address. CalculatorProxy passes those bytes and the endpoint to DynamicProxyBase through its
 * overrides. Its Calculator property asks GetProxy for the client type by name. The test checks
 * the result of Add and that the client is closed once the proxy is disposed.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Net;
using System.ServiceModel;
using Microsoft.CSharp;
using Renlerio.Common;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Services;
using Xunit;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy.Tests
{
    public class WcfProxyTests
    {
        /// <summary>
        /// The generated client implements both the WCF contract and ICalculatorProxy, so a type
        /// loaded from the bytes fits the interface the base class is typed on; its contract
        /// namespace and actions must match the hosted ICalculator for calls to be dispatched.
        /// </summary>
        private const string ClientSource = @"
namespace Generated
{
    [System.ServiceModel.ServiceContract(Namespace = ""http://tempuri.org/"", ConfigurationName = ""ICalculator"")]
    public interface ICalculator
    {
        [System.ServiceModel.OperationContract(Action = ""http://tempuri.org/ICalculator/Add"", ReplyAction = ""http://tempuri.org/ICalculator/AddResponse"")]
        int Add(int a, int b);
    }

    public class CalculatorClient : System.ServiceModel.ClientBase<ICalculator>, ICalculator, Renlerio.MPC.Utilities.DynamicServiceProxy.Tests.WcfProxyTests.ICalculatorProxy
    {
        public CalculatorClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public int Add(int a, int b)
        {
            return Channel.Add(a, b);
        }
    }
}";

        /// <summary>
        /// Public and nested so the generated source can name it by its full nested path.
        /// </summary>
        public interface ICalculatorProxy
        {
            int Add(int a, int b);
        }

        /// <summary>
        /// Returns fixed settings plus the bytes and endpoint prepared by the test, so no outside
        /// source supplies the client assembly.
        /// </summary>
        private class CalculatorProxy : DynamicProxyBase<ICalculatorProxy>
        {
            private readonly byte[] _assemblyBytes;
            private readonly EndpointAddress _endpointAddress;

            public CalculatorProxy(IServiceIdentifier identifier, byte[] assemblyBytes, EndpointAddress endpointAddress)
                : base(identifier, new NetworkCredential("user", "secret"), DynamicProxyBindingType.BasicHttpBinding)
            {
                _assemblyBytes = assemblyBytes;
                _endpointAddress = endpointAddress;
            }

            public ICalculatorProxy Calculator
            {
                // This name must match the namespace and class in ClientSource and the entry in
                // ClientTypeNames.
                get { return GetProxy("Generated.CalculatorClient"); }
            }

            protected override string DynamicProxyAssemblyName
            {
                get { return "Generated"; }
            }

            protected override string ODataQueryString
            {
                get { return null; }
            }

            protected override string ODataAuthorizationHeader
            {
                get { return null; }
            }

            protected override List<string> ClientTypeNames
            {
                // Lists the single client type that ClientSource defines.
                get { return new List<string> { "Generated.CalculatorClient" }; }
            }

            public override string ProxyIdentifier
            {
                get { return "Calculator"; }
            }

            protected override string ServiceName
            {
                get { return "Calculator"; }
            }

            protected override DynamicServiceType ServiceType
            {
                get { return DynamicServiceType.WcfService; }
            }

            /// <summary>
            /// Returns the bytes compiled by the test instead of producing them here.
            /// </summary>
            protected override byte[] GetAssemblyBytes()
            {
                return _assemblyBytes;
            }

            protected override EndpointAddress GetAssemblyEndpoint()
            {
                return _endpointAddress;
            }
        }

        [Fact]
        public void ProxyLoadedFromStoredBytesCallsTheService()
        {
            string address = "http://127.0.0.1:" + Loopback.FreePort() + "/calculator";
            // The test assembly's location is referenced so ICalculatorProxy resolves while the
            // client source compiles.
            byte[] assemblyBytes = CompilationUtil.GetCompiledAssemblyBytes(new CodeSnippetCompileUnit(ClientSource), new CSharpCodeProvider(),
                new[] { "System.dll", "System.ServiceModel.dll", typeof(ICalculatorProxy).Assembly.Location });
            var host = new ServiceHost(typeof(CalculatorService), new Uri(address));
            // An empty relative address places the endpoint at the base address, the same address
            // the proxy and identifier are given.
            host.AddServiceEndpoint(typeof(ICalculator), new BasicHttpBinding(), "");
            // The host is opened before the proxy is created, so the Add call has a listener.
            host.Open();
            try
            {
                ICalculatorProxy client;
                // ServiceIdentifier returns this same address for any service name.
                using (var proxy = new CalculatorProxy(new ServiceIdentifier(address), assemblyBytes, new EndpointAddress(address)))
                {
                    client = proxy.Calculator;
                    Assert.Equal(5, client.Add(2, 3));
                }
                // After disposal, the client is cast to ICommunicationObject, which ClientBase
                // implements, to check that its channel has been closed.
                Assert.Equal(CommunicationState.Closed, ((ICommunicationObject)client).State);
            }
            finally
            {
                // Closing the host in finally stops the listener even when an assertion fails.
                host.Close();
            }
        }
    }
}
