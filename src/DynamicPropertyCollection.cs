/*
 * Stores DynamicProperty objects keyed by their Name, using a case-sensitive invariant-culture
 * comparer, and exposes them as an ICollection. The string indexer reads and writes values
 * directly. For a dotted name it takes one step into a nested entity and passes the rest of the
 * path to that entity's own collection, so longer paths recurse one segment at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public class DynamicPropertyCollection : ICollection<DynamicProperty>
    {
        private readonly Dictionary<string, DynamicProperty> _properties = new Dictionary<string, DynamicProperty>(StringComparer.InvariantCulture);

        public IEnumerator<DynamicProperty> GetEnumerator()
        {
            return _properties.Values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Add(DynamicProperty item)
        {
            // Dictionary.Add throws ArgumentException for a duplicate name and
            // ArgumentNullException for a null name.
            _properties.Add(item.Name, item);
        }

        public void Clear()
        {
            _properties.Clear();
        }

        public bool Contains(DynamicProperty item)
        {
            // Searches all values using default equality, which is reference identity for
            // DynamicProperty.
            return _properties.ContainsValue(item);
        }

        public bool Contains(string propertyName)
        {
            return _properties.ContainsKey(propertyName);
        }

        public void CopyTo(DynamicProperty[] array, int arrayIndex)
        {
            _properties.Values.CopyTo(array, arrayIndex);
        }

        public bool Remove(DynamicProperty item)
        {
            // Removes by name, so a different instance with the same name is removed as well.
            return _properties.Remove(item.Name);
        }

        public int Count
        {
            get { return _properties.Count; }
        }

        public bool IsReadOnly
        {
            // A Dictionary's collection interface reports false here.
            get { return ((ICollection<KeyValuePair<string, DynamicProperty>>)_properties).IsReadOnly; }
        }

        public DynamicProperty GetProperty(string propertyName)
        {
            // Returns null when the name is absent.
            if (!_properties.ContainsKey(propertyName) || _properties[propertyName] == null)
                return null;
            return _properties[propertyName];
        }

        public object this[string propertyName]
        {
            get
            {
                // For example, "Address.City" splits into "Address" and "City"; for an array
                // parent such as "Lines.Qty", only the first element's "Qty" is read.
                if(propertyName.Contains("."))
                {
                    int dotIx = propertyName.IndexOf(".");
                    string parent = propertyName.Substring(0, dotIx);
                    string rest = propertyName.Substring(dotIx + 1);
                    DynamicProperty property = null;
                    if (_properties.TryGetValue(parent, out property))
                    {
                        if (property.Type.IsArray)
                        {
                            // Reading DynamicValue or DynamicValueList here builds and caches the
                            // wrappers, so DynamicEntityUtil will later rebuild those values from
                            // them.
                            if(property.DynamicValueList != null && property.DynamicValueList.Count > 0)
                            {
                                return property.DynamicValueList[0].Properties[rest];
                            }
                        }
                        else if(property.DynamicValue != null)
                        {
                            return property.DynamicValue.Properties[rest];
                        }
                    }
                    // A missing parent, an empty list or a null nested value all yield null.
                    return null;
                }
                else
                {
                    if (!_properties.ContainsKey(propertyName) || _properties[propertyName] == null)
                    {
                        return null;
                    }

                    return _properties[propertyName].Value;
                }
            }
            set
            {
                // Dotted paths are not supported for writes; the assignment goes through the Value
                // setter, so coercion and the Modified flag apply.
                if (!_properties.ContainsKey(propertyName))
                    throw new ArgumentException(string.Format("The property '{0}' does not exist in the collection.", propertyName));
                DynamicProperty theProperty = _properties[propertyName];
                if (theProperty != null)
                    theProperty.Value = value;
            }
        }
    }
}
