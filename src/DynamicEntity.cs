/*
 * Wraps an object either as a set of named DynamicProperty values that can be read and written by
 * name, or, for arrays, as a list of wrapped elements. The constructor fills properties through
 * DynamicEntityUtil.PopulateDynamicEntityFromObject for non-arrays, or wraps each array element
 * recursively, and keeps a reference to the source object. Writes go through
 * DynamicProperty.Value. SetValue also marks a companion "<name>Specified" property true when one
 * exists. Nested class values and class-array values are reached through each property's lazily
 * built DynamicValue and DynamicValueList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public class DynamicEntity
    {
        private const string SpecifiedValue = "Specified";  //ensure this value matches what is used in CodeUnitCreator, in a handful of places

        /// <summary>
        /// Filled only when the source object is an array; otherwise it stays null.
        /// </summary>
        private List<DynamicEntity> _arrayValues;
        private object _sourceObject;

        //Required for serialization
        public DynamicEntity() 
        {
            Properties = new DynamicPropertyCollection();
        }

        /// <summary>
        /// With a null source, ConcreteType stays null and Properties stays empty.
        /// </summary>
        public DynamicEntity(object sourceObj)
            : this()
        {
            _sourceObject = sourceObj;
            ConcreteType = sourceObj?.GetType();
            if(sourceObj != null && ConcreteType.IsArray)
            {
                _arrayValues = new List<DynamicEntity>();
                // Each element becomes its own entity, so arrays nested inside arrays are wrapped
                // recursively.
                foreach (object value in sourceObj as Array)
                {
                    _arrayValues.Add(new DynamicEntity(value));
                }
            }
            else if (sourceObj != null)
                DynamicEntityUtil.PopulateDynamicEntityFromObject(this, sourceObj);  // use this reference for proper type when used by subclasses
        }

        public List<DynamicEntity> ArrayValues
        {
            get { return _arrayValues; }
            protected set { _arrayValues = value; }
        }

        public object SourceObject
        {
            get { return _sourceObject; }
        }

        public bool IsArray
        {
            // Reads ConcreteType, so it depends on the entity having been built from a non-null
            // source or having ConcreteType set.
            get { return ConcreteType.IsArray; }
        }

        public DynamicPropertyCollection Properties { get; set; }

        public Type ConcreteType { get; set; }

        public DynamicProperty this[string keyName]
        {
            get
            {
                // Unlike GetProperty's dictionary lookup, this indexer scans every property and
                // compares names ordinally; it returns null when no name matches.
                var item = Properties.FirstOrDefault(d => d.Name == keyName);
                return item;
            }
        }

        public DynamicProperty GetProperty(string propertyName)
        {
            return Properties.GetProperty(propertyName);
        }

        public Type GetPropertyType(string propertyName)
        {
            var prop = GetProperty(propertyName);
            if (prop == null)
            {
                // Missing names throw here, and the message includes ConcreteType.Name.
                throw new ArgumentException(string.Format("The property '{0}' was not found on dynamic object '{1}', cannot return type.", propertyName, ConcreteType.Name));
            }
            return prop.Type;
        }

        public object GetValue(string propertyName)
        {
            var prop = GetProperty(propertyName);
            if (prop == null)
            {
                throw new ArgumentException(string.Format("The property '{0}' was not found on dynamic object '{1}', cannot return value.", propertyName, ConcreteType.Name));
            }
            return prop.Value;
        }

        public void SetValue(string propertyName, object value, bool setSpecifiedValue = true)
        {
            var prop = GetProperty(propertyName);
            if (prop == null)
            {
                throw new ArgumentException(string.Format("The property '{0}' was not found on dynamic object '{1}', cannot set value.", propertyName, ConcreteType.Name));
            }
            prop.Value = value;

            // For example, SetValue("Amount", 5) also sets "AmountSpecified" to true when that
            // property exists; pass false to leave the flag untouched.
            if (setSpecifiedValue)
            {
                var specifiedPropName = propertyName + SpecifiedValue;
                if(Properties.Contains(specifiedPropName))
                {
                    var specifiedProp = GetProperty(specifiedPropName);
                    if (specifiedProp != null)
                    {
                        specifiedProp.Value = true;
                    }
                }
            }
        }

        public void MakeValueEmptyInstance(string propertyName)
        {
            // Unlike SetValue, these helpers do not check for a missing name; GetProperty then
            // returns null and the member access throws NullReferenceException.
            Properties.GetProperty(propertyName).MakeValueEmptyInstance();
        }

        public DynamicEntity GetDynamicValue(string propertyName)
        {
            return Properties.GetProperty(propertyName).DynamicValue;
        }

        public List<DynamicEntity> GetDynamicValueList(string propertyName)
        {
            return Properties.GetProperty(propertyName).DynamicValueList;
        }

        public DynamicEntity GetDynamicValueFromList(string propertyName, int index)
        {
            return Properties.GetProperty(propertyName).DynamicValueList[index];
        }

        public DynamicEntity AddDynamicValueToList(string propertyName)
        {
            return Properties.GetProperty(propertyName).AddDynamicValueToList();
        }

        public DynamicEntity AddDynamicValueToList(string propertyName, string dynamicValueTypeName)
        {
            return Properties.GetProperty(propertyName).AddDynamicValueToList(dynamicValueTypeName);
        }

        /// <summary>
        /// Unknown property names are ignored here rather than raising an error.
        /// </summary>
        public void SetPropertyState(string propertyName, DynamicPropertyState state)
        {
            var prop = Properties.GetProperty(propertyName);
            if (prop != null)
            {
                prop.State = state;
            }
        }

        /// <summary>
        /// Each name is applied independently, so names that do not exist are skipped.
        /// </summary>
        public void SetPropertiesState(IList<string> properties, DynamicPropertyState state)
        {
            foreach(var prop in properties)
            {
                SetPropertyState(prop, state);
            }
        }
    }
}
