// Stand-in for Microsoft.OData.Client, which NuGet here does not serve: an entity set read when it is enumerated.
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.OData.Client
{
    public class DataServiceQuery<T> : IEnumerable<T>
    {
        private readonly DataServiceContext _context;
        private readonly string _entitySetName;

        internal DataServiceQuery(DataServiceContext context, string entitySetName)
        {
            _context = context;
            _entitySetName = entitySetName;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _context.Execute<T>(_entitySetName).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
