// Stand-in for the WCF services that callers talk to: a calculator that its caller hosts with ServiceHost.
namespace Services
{
    public class CalculatorService : ICalculator
    {
        public int Add(int a, int b)
        {
            return a + b;
        }
    }
}
