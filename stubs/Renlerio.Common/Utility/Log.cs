// Stand-in for the maker's common library (Renlerio.Common), which can't be had: writes the log through System.Diagnostics.Trace.
using System.Diagnostics;

namespace Renlerio.Common.Utility
{
    public static class Log
    {
        public static void Write(string message)
        {
            Trace.WriteLine(message);
        }

        public static void WriteDiagIf(LogSwitch logSwitch, string message)
        {
            Trace.WriteLine(message, logSwitch.ToString());
        }

        public static void WriteDiagIf(int level, string message)
        {
            Trace.WriteLine(message, "Level " + level);
        }
    }
}
