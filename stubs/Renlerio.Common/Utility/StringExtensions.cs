// Stand-in for the maker's common library (Renlerio.Common), which can't be had: compares strings ignoring case.
using System;

namespace Renlerio.Common.Utility
{
    public static class StringExtensions
    {
        public static bool AreEqual(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
