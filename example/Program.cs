/*
 * Starts a local ODataService on a free loopback port with a Customers and an empty Prospects set.
 * It then reads Customers through CustomerProxy.Container, wraps each row as a DynamicEntity and
 * prints its properties. Next it changes the first customer's Tier and rebuilds that entity as a
 * "Demo.Customer" from the proxy's assembly, printed as JSON. The nested using blocks dispose the
 * proxy before the service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Services;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            string serviceRoot = "http://127.0.0.1:" + Loopback.FreePort() + "/odata/";
            var rows = new Dictionary<string, object[]>
            {
                { "Customers", new object[] { new { Id = 1, Name = "Ada", Tier = "Gold", Address = new { City = "Oslo" } }, new { Id = 2, Name = "Bo", Tier = "Standard", Address = new { City = "Bergen" } } } },
                { "Prospects", new object[0] }
            };
            using (new ODataService(serviceRoot, "Bearer example", rows))
            using (var proxy = new CustomerProxy(new ServiceIdentifier(serviceRoot)))
            {
                var customers = proxy.Container.GetPropertyValue<IEnumerable>("Customers").Cast<object>().Select(row => row.ToDynamicEntity()).ToList();
                foreach (DynamicEntity customer in customers)
                {
                    Console.WriteLine(string.Join(", ", customer.Properties.Select(property => property.Name + ": " + property.Value)));
                }

                customers[0].SetValue("Tier", "Standard");
                object native = DynamicEntityUtil.CreateObjectFromDynamicEntity(customers[0], proxy.DynamicProxyAssembly, "Demo.Customer");
                Console.WriteLine("Changed: " + JsonConvert.SerializeObject(native));
            }
        }
    }
}
