/*
 * Binding choice handed to DynamicProxyBase's constructor: basic HTTP or net.tcp.
 */
namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public enum DynamicProxyBindingType
    {
        BasicHttpBinding,
        NetTcpBinding
    }
}
