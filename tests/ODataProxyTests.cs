/*
 * Tests the OData path of DynamicProxyBase end to end. Each test runs an ODataService on a free
 * loopback port with two Customers rows and an empty Prospects set, answering entity sets only
 * under the "Bearer demo" header, and a CustomerProxy generates a proxy from it. The tests check
 * that the generated container exposes only the used set and applies the proxy's query string and
 * header, that the result bytes load as an assembly, that a wrong header fails with 401, and that
 * the proxy cache can be cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using Microsoft.OData.Client;
using Renlerio.Common;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Services;
using Xunit;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy.Tests
{
    public class ODataProxyTests : IDisposable
    {
        /// <summary>
        /// Both the header the service requires and the one the proxy sends by default.
        /// </summary>
        private const string Authorization = "Bearer demo";

        private readonly ServiceIdentifier _identifier;
        private readonly ODataService _service;

        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own port and service,
        /// closed again in Dispose.
        /// </summary>
        public ODataProxyTests()
        {
            string serviceRoot = "http://127.0.0.1:" + Loopback.FreePort() + "/odata/";
            _identifier = new ServiceIdentifier(serviceRoot);
            _service = new ODataService(serviceRoot, Authorization, new Dictionary<string, object[]>
            {
                { "Customers", new object[] { new { Id = 1, Name = "Ada", Tier = "Gold", Address = new { City = "Oslo" } }, new { Id = 2, Name = "Bo", Tier = "Standard", Address = new { City = "Bergen" } } } },
                { "Prospects", new object[0] }
            });
        }

        public void Dispose()
        {
            _service.Dispose();
        }

        /// <summary>
        /// Overrides that point DynamicProxyBase at the OData service: proxy and service names
        /// "Demo", a container type name to build, the query string "$top=1" and the Authorization
        /// header to send.
        /// </summary>
        private class CustomerProxy : DynamicProxyBase<DataServiceContext>
        {
            private readonly string _authorization;

            public CustomerProxy(IServiceIdentifier identifier, string authorization)
                : base(identifier, new NetworkCredential(), DynamicProxyBindingType.BasicHttpBinding)
            {
                _authorization = authorization;
                // Only Customers is listed, and the test below checks that the generated container
                // has no Prospects property.
                _usedEntitySets.Add("Customers");
            }

            public DataServiceContext Container
            {
                // The name must match the container class the generated code holds under namespace
                // Demo.
                get { return GetProxy("Demo.Container"); }
            }

            protected override string DynamicProxyAssemblyName
            {
                get { return "Demo.Proxy"; }
            }

            protected override string ODataQueryString
            {
                // With $top=1 the service returns only the first of the two rows, which is why the
                // test expects a single customer.
                get { return "$top=1"; }
            }

            protected override string ODataAuthorizationHeader
            {
                get { return _authorization; }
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

        [Fact]
        public void GeneratedContainerReadsTheUsedSetThroughQueryStringAndHeader()
        {
            using (var proxy = new CustomerProxy(_identifier, Authorization))
            {
                DataServiceContext container = proxy.Container;
                // The container type exists only at run time, so the set is read by reflection;
                // enumerating it is what sends the request.
                var rows = container.GetPropertyValue<IEnumerable>("Customers").Cast<object>();

                DynamicEntity customer = Assert.Single(rows).ToDynamicEntity();
                Assert.Equal("Ada", customer.GetValue("Name"));
                // Tier is compared through ToString, so it passes whether the generated property
                // is a string or an enum.
                Assert.Equal("Gold", customer.GetValue("Tier").ToString());
                Assert.Equal("Oslo", customer.Properties["Address.City"]);
                Assert.Null(customer.GetValue("Photo"));
                Assert.Null(container.GetType().GetProperty("Prospects"));
            }
        }

        [Fact]
        public void GenerationResultsHoldTheBytesOfTheODataProxy()
        {
            using (var proxy = new CustomerProxy(_identifier, Authorization))
            {
                ProxyGenerationResults results = proxy.GetProxyGenerationResults();

                Assert.NotNull(Assembly.Load(results.AssemblyBytes).GetType("Demo.Container"));
            }
        }

        [Fact]
        public void WrongAuthorizationHeaderFailsToReadTheSet()
        {
            using (var proxy = new CustomerProxy(_identifier, "Bearer wrong"))
            {
                // Getting the property sends nothing yet; the 401 only surfaces as a WebException
                // when the rows are enumerated.
                var rows = proxy.Container.GetPropertyValue<IEnumerable>("Customers");

                var error = Assert.Throws<WebException>(() => rows.Cast<object>().ToList());
                Assert.Contains("401", error.Message);
            }
        }

        [Fact]
        public void GeneratedProxyIsCachedUntilTheCacheIsCleared()
        {
            using (var proxy = new CustomerProxy(_identifier, Authorization))
            {
                proxy.GenerateProxy();

                // The cache is reached through static methods, so it is shared process-wide, and
                // clearing it removes this proxy's entry.
                Assert.True(DynamicProxyBase<DataServiceContext>.IsProxyCached(_identifier, "Demo", "Demo"));
                DynamicProxyGenerator.ClearProxyDataCache();
                Assert.False(DynamicProxyBase<DataServiceContext>.IsProxyCached(_identifier, "Demo", "Demo"));
            }
        }
    }
}
