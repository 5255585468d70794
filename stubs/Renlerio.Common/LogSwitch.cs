// Stand-in for the maker's common library (Renlerio.Common), which can't be had: the log switches the library writes under.
namespace Renlerio.Common
{
    public enum LogSwitch
    {
        CloudIntegration,
        WebServices
    }
}
