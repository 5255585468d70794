/*
 * Holds one named, typed value together with a change State. Every assignment to Value is first
 * coerced by checkValueType, which converts to enum, nullable enum, DateTime and DateTimeOffset
 * and then checks assignability. The value is stored, and State set to Modified, only when
 * valuesAreEqual reports a difference. Class values and class arrays are also exposed as lazily
 * built DynamicEntity wrappers. DynamicEntityUtil reads the wrappers' backing fields through the
 * internal accessors to rebuild real objects. ResetProperty restores the value given at
 * construction.
 */
using System;
using System.Collections.Generic;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public class DynamicProperty
    {
        private Type _type;
        private object _value;
        /// <summary>
        /// Holds the constructor argument as passed, before any coercion, and is used only by
        /// ResetProperty.
        /// </summary>
        private readonly object _originalValue;
        private DynamicEntity _dynamicValue;
        private List<DynamicEntity> _dynamicValueList;

        public DynamicProperty(Type propertyType, string name, object value)
            : this(propertyType, name, value, DynamicPropertyState.New)
        {
        }

        /// <summary>
        /// Type is set before Value because coercion needs Type and UnderlyingType; State is set
        /// last, which overrides the Modified flag the Value setter may raise.
        /// </summary>
        public DynamicProperty(Type propertyType, string name, object value, DynamicPropertyState state)
        {
            Name = name;
            Type = propertyType;
            Value = value;
            _originalValue = value;
            State = state;
        }

        public string Name { get; set; }

        public object Value
        {
            get { return _value; }
            set
            {
                // Coercion throws InvalidOperationException when the value cannot be made to fit
                // the property type.
                object newValue = checkValueType(value);
                // Assigning a value equal to the current one, for example 5 over 5, leaves State
                // unchanged.
                if (!valuesAreEqual(_value, newValue))
                {                   
                    _value = newValue;
                    State = DynamicPropertyState.Modified;
                }                
            }
        }

        public DynamicEntity DynamicValue
        {
            get
            {
                // Once created, the wrapper is cached, so later assignments to Value do not
                // refresh it.
                if (_dynamicValue != null)
                {
                    return _dynamicValue;
                }
                if (Type.IsClass)
                {
                    // A null _value produces an entity with no properties.
                    _dynamicValue = new DynamicEntity(_value);
                }
                return _dynamicValue;
            }
            set
            {
                _dynamicValue = value;
            }
        }

        public List<DynamicEntity> DynamicValueList
        {
            get
            {
                if (_dynamicValueList != null)
                {
                    return _dynamicValueList;
                }
                // Only arrays of class elements are wrapped; a null or non-array _value leaves the
                // list null.
                if (Type.IsArray && Type.GetElementType().IsClass)
                {
                    Array csArray = _value as Array;
                    if (csArray != null)
                    {
                        _dynamicValueList = new List<DynamicEntity>();
                        foreach (var value in csArray)
                        {
                            _dynamicValueList.Add(new DynamicEntity(value));
                        }
                    }
                }
                return _dynamicValueList;
            }
            set
            {
                _dynamicValueList = value;
            }
        }

        /// <summary>
        /// Returns the backing field without building it, so DynamicEntityUtil rebuilds only
        /// wrappers that were actually requested.
        /// </summary>
        internal DynamicEntity DynamicValueInternal
        {
            get
            {
                return _dynamicValue;
            }
        }

        internal List<DynamicEntity> DynamicValueListInternal
        {
            get
            {
                return _dynamicValueList;
            }
        }

        public object CreateInstance()
        {
            if (Type.IsArray)
            {
                // Array types get a zero-length array of their element type.
                return Array.CreateInstance(Type.GetElementType(), 0);
            }
            return Activator.CreateInstance(Type);
        }

        /// <summary>
        /// Writes the field directly, bypassing coercion and leaving State unchanged.
        /// </summary>
        public void MakeValueEmptyInstance()
        {
            if (_value == null)
            {
                _value = CreateInstance();
            }    
        }

        private object checkValueType(object value)
        {
            if (value != null)
            {
                Type type = value.GetType();
                // For example, an int assigned to an enum-typed property goes through
                // CorrectedEmumValue; if that returns null, the original value falls through to
                // the assignability check below.
                if (Type.IsEnum && !type.IsEnum)  //try to convert proposed value to the correct enum type if not already an enum type
                {
                    object convertedValue = value.CorrectedEmumValue(Type);
                    if (convertedValue != null)
                    {
                        value = convertedValue;
                        type = value.GetType();
                    }
                }
                else if(UnderlyingType != null && UnderlyingType.IsEnum && !type.IsEnum)  //try to convert proposed value to the correct enum type if not already an enum type
                {
                    object convertedValue = value.CorrectedEmumValue(UnderlyingType);
                    if (convertedValue != null)
                    {
                        value = convertedValue;
                        type = value.GetType();
                    }
                }
                else if ((Type == typeof(DateTime) || Type == typeof(DateTime?)) && !(type == typeof(DateTime) || type == typeof(DateTime?)))
                {
                    DateTime? convertedDateTime = value.CorrectedDateTimeValue();
                    if (convertedDateTime != null)
                    {
                        value = convertedDateTime;
                        type = value.GetType();
                    }
                }
                else if ((Type == typeof(DateTimeOffset) || Type == typeof(DateTimeOffset?)) && !(type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?)))
                {
                    DateTimeOffset? convertedDateTimeOffset = value.CorrectedDateTimeOffsetValue();
                    if (convertedDateTimeOffset != null)
                    {
                        value = convertedDateTimeOffset;
                        type = value.GetType();
                    }
                }

                // The check runs after the conversion attempts, so only values that still do not
                // fit reach the enum retry or the throw.
                if (!Type.IsAssignableFrom(type))
                {
                    // The only scenario we find acceptable is an enum type that has a different numeric underlying type.
                    if (type.IsEnum)  // we already tried to convert, if it is still an enum, just try with the int value.
                    {                        
                        // An enum of a different enum type is rebuilt from its numeric value as
                        // UnderlyingType, or as Type when that is null, and then checked again.
                        value = Enum.ToObject(UnderlyingType ?? Type, value);
                        return checkValueType(value);
                    }

                    throw new InvalidOperationException(string.Format("Invalid property value. The value provided does not match the property type. Property name: {0}, Expected value type:{1}, actual type: {2}", Name, Type.FullName, value.GetType().FullName));
                }
            }
            return value;
        }

        public Type Type
        {
            get { return _type; }
            // A null assignment leaves UnderlyingType at its previous value.
            set
            {
                _type = value;
                if (value != null)
                {
                    // Nullable.GetUnderlyingType returns null for non-nullable types; for example
                    // int gives null and int? gives int.
                    UnderlyingType = Nullable.GetUnderlyingType(_type);
                }
            }
        }

        public Type UnderlyingType { get; set; }

        public DynamicPropertyState State { get; internal set; }

        public void ResetProperty()
        {
            // Assigns the field directly, bypassing the setter; any cached wrappers in
            // _dynamicValue and _dynamicValueList are kept.
            _value = _originalValue;
            State = DynamicPropertyState.Unchanged;
        }

        public override string ToString()
        {
            return string.Format("PropertyName:{0}, PropertyValue:{1}, PropertyType:{2}", Name, Value, Type);
        }

        /// <summary>
        /// The new element is added only to the wrapper list, and the array in Value keeps its
        /// length until DynamicEntityUtil rebuilds it from that list.
        /// </summary>
        public DynamicEntity AddDynamicValueToList()
        {
            if (_value == null)
            {
                MakeValueEmptyInstance();
            }
            // The element type needs a public parameterless constructor.
            object newValue = Activator.CreateInstance(Type.GetElementType());
            DynamicEntity entity = new DynamicEntity(newValue);
            DynamicValueList.Add(entity);
            return entity;
        }

        public T AddDynamicValueToList<T>() where T : DynamicEntity
        {
            if (_value == null)
            {
                MakeValueEmptyInstance();
            }
            object newValue = Activator.CreateInstance(Type.GetElementType());
            // T must have a public constructor that takes a single object argument.
            T entity = (T)Activator.CreateInstance(typeof(T), new object[] { newValue });
            DynamicValueList.Add(entity);
            return entity;
        }

        public DynamicEntity AddDynamicValueToList(string dynamicValueTypeName)
        {
            if (_value == null)
            {
                MakeValueEmptyInstance();
            }
            // The named type is looked up in the assembly that declares the property type, so the
            // element can be a different type from the declared element type.
            object newValue = Activator.CreateInstance(Type.Assembly.GetType(dynamicValueTypeName));
            DynamicEntity entity = new DynamicEntity(newValue);
            DynamicValueList.Add(entity);
            return entity;
        }

        private bool valuesAreEqual(object val1, object val2)
        {
            if (val1 != null && val2 != null)
            {
                Type type1 = val1.GetType();
                Type type2 = val2.GetType();

                // DateTime.Equals compares ticks only, so two values with the same ticks but
                // different Kind count as equal.
                if(type1 == typeof(DateTime) && type2 == typeof(DateTime))
                {
                    DateTime dateTime1 = (DateTime)val1;
                    DateTime dateTime2 = (DateTime)val2;
                    return dateTime1.Equals(dateTime2);
                }

                if (type1.IsValueType && type2.IsValueType)
                {
                    if(type1 == typeof(DateTimeOffset) && type2 == typeof(DateTimeOffset))
                    {
                        // DateTimeOffset.Equals compares UTC instants, so the same moment written
                        // with different offsets counts as equal.
                        return DateTimeOffset.Equals((DateTimeOffset)val1, (DateTimeOffset)val2);
                    }

                    if (type1 == type2)
                    {
                        return val1.Equals(val2);
                    }
                    
                    //double and non-double types (like int) can compared using double primitive type
                    //(beware of potential floating point rounding issues)
                    var num1 = Convert.ToDouble(val1);
                    var num2 = Convert.ToDouble(val2);
                    // For example, int 5 and double 5.0 both become 5.0 and compare equal.
                    return num1.Equals(num2);
                }

                if (type1 == typeof(string) && type2 == typeof(string))
                {
                    //regardless of the actual reference, as strings are immutable, we should be able to safely compare
                    //string property types like this
                    string string1 = val1 as string;
                    string string2 = val2 as string;
                    return string1.Equals(string2);
                }
            }

            // For other reference types this is reference identity, so a new object with identical
            // contents counts as a change; two nulls count as equal.
            return val1 == val2;
        }
    }
}
