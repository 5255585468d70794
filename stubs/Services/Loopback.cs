// Stand-in helper for hosting the services above: a free port on the loopback address.
using System.Net;
using System.Net.Sockets;

namespace Services
{
    public static class Loopback
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
