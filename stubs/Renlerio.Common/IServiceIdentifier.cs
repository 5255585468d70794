// Stand-in for the maker's common library (Renlerio.Common), which can't be had: tells a service's address by its name.
namespace Renlerio.Common
{
    public interface IServiceIdentifier
    {
        string GetWebServiceUrl(string serviceName);
    }
}
