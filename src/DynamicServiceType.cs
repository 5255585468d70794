/*
 * The kind of service a proxy targets; CustomerProxy uses ODataService.
 */
namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public enum DynamicServiceType
    {
        WcfService,
        ODataService
    }
}
