// Stand-in for the maker's common library (Renlerio.Common), which can't be had: a dictionary whose keys ignore case.
using System;
using System.Collections.Generic;

namespace Renlerio.Common.Utility
{
    public class CaseInsensitiveDictionary<TValue> : Dictionary<string, TValue>
    {
        public CaseInsensitiveDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }
}
