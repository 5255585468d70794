// Stand-in for the WCF services that callers talk to: the calculator's contract.
using System.ServiceModel;

namespace Services
{
    [ServiceContract]
    public interface ICalculator
    {
        [OperationContract]
        int Add(int a, int b);
    }
}
