/*
 * Converts between real objects and DynamicEntity wrappers. Converting an object to an entity
 * reads each public instance property into a DynamicProperty marked Unchanged. Converting an
 * entity to an object either creates a new instance with Activator or writes into an existing one.
 * Before that, any nested DynamicValue or DynamicValueList that was materialised is rebuilt into a
 * real object, recursively. Enum and nullable-enum values are converted through CorrectedEmumValue
 * before assignment, while other failed assignments are logged rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Renlerio.Common.Utility;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public static class DynamicEntityUtil
    {
        public static object CreateObjectFromDynamicEntity(DynamicEntity entity, Assembly dynamicProxyAssembly, string objectTypeName)
        {
            // Assembly.GetType returns null for an unknown name, which then raises the
            // ArgumentException in the overload below.
            return CreateObjectFromDynamicEntity(entity, dynamicProxyAssembly.GetType(objectTypeName));
        }

        public static object CreateObjectFromDynamicEntity(DynamicEntity entity, Type type)
        {
            if(type == null)
            {
                throw new ArgumentException("Cannot create object from dynamic entity because \"Type\" is null.");
            }

            if (type.IsArray)
            {
                return CreateArrayFromDynamicEntity(entity, type);
                
            }

            return CreateClassFromDynamicEntity(entity, type);
        }

        private static object CreateArrayFromDynamicEntity(DynamicEntity entity, Type type)
        {
            // A null or empty ArrayValues yields null rather than a zero-length array.
            if(entity.ArrayValues != null && entity.ArrayValues.Count > 0)
            {
                var array = Array.CreateInstance(type.GetElementType(), entity.ArrayValues.Count);
                for (int i = 0; i < entity.ArrayValues.Count; i++)
                {
                    var arrayEntity = entity.ArrayValues[i];
                    // Each element is converted with the array's declared element type; for
                    // example, Foo[] with three wrapped values becomes a new Foo[3].
                    var obj = CreateObjectFromDynamicEntity(arrayEntity, type.GetElementType());
                    array.SetValue(obj, i);
                }
                return array;
            }


            return null;
        }

        private static object CreateClassFromDynamicEntity(DynamicEntity entity, Type type)
        {
            // Requires the type to have a public parameterless constructor.
            object outObject = Activator.CreateInstance(type);

            // Must run before the loop so that edits made through nested wrappers have already
            // been written back into prop.Value.
            updateValuesFromDynamicValues(entity);

            // Every property is copied regardless of State, unlike PopulateClassFromDynamicEntity.
            var fieldList = from property in entity.Properties
                            select property;

            foreach (var prop in fieldList)
            {
                Type tempNullableType = Nullable.GetUnderlyingType(prop.Type);
                if (tempNullableType != null && tempNullableType.IsEnum)
                {
                    PropertyInfo info = outObject.GetType().GetProperty(prop.Name);
                    // The enum type is taken from the target property's declared type on the
                    // created object, and a null value clears the nullable property.
                    Type enumType = Nullable.GetUnderlyingType(info.PropertyType);
                    if (prop.Value == null)
                    {
                        info.SetValue(outObject, null, null);
                    }
                    else
                    {
                        object convertedEnum = prop.Value.CorrectedEmumValue(enumType);
                        info.SetValue(outObject, convertedEnum, null);
                    }
                }
                else if (prop.Type.IsEnum)
                {
                    if (prop.Value == null)
                    {
                        continue;    //skip this enum if no value has been specified.
                    }
                    var convertedEnum = prop.Value.CorrectedEmumValue(prop.Type);
                    outObject.SetPropertyValue(prop.Name, convertedEnum);
                }
                else
                {
                    // A property that cannot be set is logged through Log.Write and keeps its
                    // default; the loop then continues with the next property.
                    try
                    {
                        outObject.SetPropertyValue(prop.Name, prop.Value);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.Message);
                    }
                }
            }

            return outObject;
        }

        public static object PopulateObjectFromDynamicEntity(DynamicEntity entity, object nativeObject)
        {
            if (nativeObject == null)
            {
                throw new ArgumentException("Cannot populate object from dynamic entity because \"nativeObject\" is null.");
            }

            // For arrays the existing contents of nativeObject are not read; a new array is built
            // from entity.ArrayValues, or null is returned when there are none.
            if (nativeObject.GetType().IsArray)
            {
                return CreateArrayFromDynamicEntity(entity, nativeObject.GetType());
            }

            return PopulateClassFromDynamicEntity(entity, nativeObject);
        }

        private static object PopulateClassFromDynamicEntity(DynamicEntity entity, object nativeObject)
        {
            // Running this first matters: assigning a rebuilt nested object is a new reference, so
            // the Value setter flips its State to Modified and it passes the filter below.
            updateValuesFromDynamicValues(entity);

            // Only properties whose State is not Unchanged are written, so untouched properties
            // keep the native object's values.
            var fieldList = from property in entity.Properties
                            where property.State != DynamicPropertyState.Unchanged
                            select property;

            foreach (var prop in fieldList)
            {
                Type tempNullableType = Nullable.GetUnderlyingType(prop.Type);
                if (tempNullableType != null && tempNullableType.IsEnum)
                {
                    PropertyInfo info = nativeObject.GetType().GetProperty(prop.Name);
                    Type enumType = Nullable.GetUnderlyingType(info.PropertyType);
                    if (prop.Value == null)
                    {
                        info.SetValue(nativeObject, null, null);
                    }
                    else
                    {
                        object convertedEnum = prop.Value.CorrectedEmumValue(enumType);
                        info.SetValue(nativeObject, convertedEnum, null);
                    }
                }
                else if (prop.Type.IsEnum)
                {
                    if (prop.Value == null)
                    {
                        continue;    //skip this enum if no value has been specified.
                    }
                    var convertedEnum = prop.Value.CorrectedEmumValue(prop.Type);
                    nativeObject.SetPropertyValue(prop.Name, convertedEnum);
                }
                else
                {
                    try
                    {
                        nativeObject.SetPropertyValue(prop.Name, prop.Value);
                    }
                    catch (Exception ex)
                    {
                        Log.Write(ex.Message);
                    }
                }
            }

            return nativeObject;
        }

        public static object CreateObjectListFromDynamicEntityList(List<DynamicEntity> entities, Type type)
        {
            // The array's element type comes from the declared type, but each element is built
            // from its own entity's ConcreteType.
            Array objectList = Array.CreateInstance(type.GetElementType(), entities.Count);

            for (int i = 0; i < entities.Count; i++)
            {
                var entityValue = entities[i];
                objectList.SetValue(CreateObjectFromDynamicEntity(entityValue, entityValue.ConcreteType), i);
            }

            return objectList;
        }

        private static void updateValuesFromDynamicValues(DynamicEntity entity)
        {
            // Only the backing fields are checked, so nested wrappers that were never requested
            // through DynamicValue or DynamicValueList are not rebuilt and the property's original
            // Value stays.
            foreach (var property in entity.Properties)
            {
                if (property.DynamicValueInternal != null)
                {
                    property.Value = DynamicEntityUtil.CreateObjectFromDynamicEntity(property.DynamicValueInternal, property.Type);
                }
                else if (property.DynamicValueListInternal != null)
                {
                    property.Value = CreateObjectListFromDynamicEntityList(property.DynamicValueListInternal, property.Type);
                }
            }
        }

        public static void PopulateDynamicEntityFromObject(DynamicEntity entity, object obj)
        {
            entity.ConcreteType = obj.GetType();

            PropertyInfo[] propertyInfoList = obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty);
            foreach (PropertyInfo property in propertyInfoList)
            {
                var propertyName = property.Name;
                var propertyValue = property.GetValue(obj, null);
                // The DynamicProperty constructor assigns State after Value, so every property
                // read here starts as Unchanged.
                entity.Properties.Add(new DynamicProperty(property.PropertyType, propertyName, propertyValue, DynamicPropertyState.Unchanged));
            }
        }

        public static List<DynamicEntity> ToDynamicEntityList(this object obj)
        {
            // This extension method will return null if the object was of a type that cannot be expressed as a List of DynamicEntity.
            if(obj == null)
            {
                return null;
            }

            Type type = obj.GetType();
            // Non-array objects also yield null.
            if (type.IsArray)
            {
                if (obj is Array list)
                {
                    List<DynamicEntity> DynamicEntityList = new List<DynamicEntity>();
                    foreach (object value in list)
                    {
                        DynamicEntityList.Add(new DynamicEntity(value));
                    }
                    return DynamicEntityList;
                }
            }
            return null;
        }

        public static DynamicEntity ToDynamicEntity(this object obj)
        {
            if (obj == null)
            {
                return null;
            }

            return new DynamicEntity(obj);
        }
    }
}
