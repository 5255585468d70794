/*
 * Reads a service's CSDL from serviceRoot/$metadata and writes C# source text for it: one
 * namespace block per schema namespace, holding an enum per enum type, a class of auto-properties
 * per entity or complex type, and a DataServiceContext subclass per entity container with a
 * DataServiceQuery property per chosen entity set. Every type reference is written as a global::
 * full name, so the text does not depend on the namespace it sits in. TransformText returns the
 * source as a string and compiles nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public class ODataProxyGenerator
    {
        /// <summary>
        /// Kinds absent here, such as Stream or the geography kinds, become object in getTypeName;
        /// Duration and TimeOfDay both map to TimeSpan.
        /// </summary>
        private static readonly Dictionary<EdmPrimitiveTypeKind, Type> _clrTypes = new Dictionary<EdmPrimitiveTypeKind, Type>
        {
            { EdmPrimitiveTypeKind.Binary, typeof(byte[]) },
            { EdmPrimitiveTypeKind.Boolean, typeof(bool) },
            { EdmPrimitiveTypeKind.Byte, typeof(byte) },
            { EdmPrimitiveTypeKind.Date, typeof(DateTime) },
            { EdmPrimitiveTypeKind.DateTimeOffset, typeof(DateTimeOffset) },
            { EdmPrimitiveTypeKind.Decimal, typeof(decimal) },
            { EdmPrimitiveTypeKind.Double, typeof(double) },
            { EdmPrimitiveTypeKind.Duration, typeof(TimeSpan) },
            { EdmPrimitiveTypeKind.Guid, typeof(Guid) },
            { EdmPrimitiveTypeKind.Int16, typeof(short) },
            { EdmPrimitiveTypeKind.Int32, typeof(int) },
            { EdmPrimitiveTypeKind.Int64, typeof(long) },
            { EdmPrimitiveTypeKind.SByte, typeof(sbyte) },
            { EdmPrimitiveTypeKind.Single, typeof(float) },
            { EdmPrimitiveTypeKind.String, typeof(string) },
            { EdmPrimitiveTypeKind.TimeOfDay, typeof(TimeSpan) }
        };

        public string TransformText(string serviceRoot, HashSet<string> usedEntitySets)
        {
            IEdmModel model;
            // TrimEnd lets "…/odata/" and "…/odata" both give "…/odata/$metadata"; the request is
            // made by XmlReader, so no caller header goes with it.
            using (XmlReader reader = XmlReader.Create(serviceRoot.TrimEnd('/') + "/$metadata"))
            {
                model = CsdlReader.Parse(reader);
            }

            StringBuilder code = new StringBuilder();
            // Elements sharing a namespace go into one block even when they come from separate
            // schemas.
            foreach (var schema in model.SchemaElements.GroupBy(element => element.Namespace))
            {
                code.AppendLine("namespace " + schema.Key);
                code.AppendLine("{");
                // Other element kinds, such as functions, actions or terms, produce no code.
                foreach (IEdmSchemaElement element in schema)
                {
                    if (element is IEdmEnumType enumType)
                    {
                        appendEnum(code, enumType);
                    }
                    else if (element is IEdmStructuredType structuredType)
                    {
                        appendClass(code, element.Name, structuredType);
                    }
                    else if (element is IEdmEntityContainer container)
                    {
                        appendContainer(code, container, usedEntitySets);
                    }
                }
                code.AppendLine("}");
            }

            return code.ToString();
        }

        private static void appendEnum(StringBuilder code, IEdmEnumType enumType)
        {
            code.AppendLine("    public enum " + enumType.Name);
            code.AppendLine("    {");
            foreach (IEdmEnumMember member in enumType.Members)
            {
                // Value.Value is the member's integer, so a member Gold numbered 1 gives "Gold =
                // 1,"; the trailing comma is legal C#.
                code.AppendFormat("        {0} = {1},{2}", member.Name, member.Value.Value, Environment.NewLine);
            }
            code.AppendLine("    }");
        }

        private static void appendClass(StringBuilder code, string name, IEdmStructuredType structuredType)
        {
            code.Append("    public class " + name);
            if (structuredType.BaseType != null)
            {
                code.Append(" : global::" + ((IEdmSchemaElement)structuredType.BaseType).FullName());
            }
            code.AppendLine();
            code.AppendLine("    {");
            // Only declared properties are written, because inherited ones come from the generated
            // base class; navigation properties are included and typed like any other.
            foreach (IEdmProperty property in structuredType.DeclaredProperties)
            {
                code.AppendFormat("        public {0} {1} {{ get; set; }}{2}", getTypeName(property.Type), property.Name, Environment.NewLine);
            }
            code.AppendLine("    }");
        }

        private static void appendContainer(StringBuilder code, IEdmEntityContainer container, HashSet<string> usedEntitySets)
        {
            code.AppendLine("    public class " + container.Name + " : global::Microsoft.OData.Client.DataServiceContext");
            code.AppendLine("    {");
            code.AppendLine("        public " + container.Name + "(global::System.Uri serviceRoot) : base(serviceRoot) { }");
            foreach (IEdmEntitySet entitySet in container.EntitySets())
            {
                // A null or empty set means every entity set; otherwise only listed names are
                // emitted, e.g. {"Customers"} skips Prospects.
                if (usedEntitySets == null || usedEntitySets.Count == 0 || usedEntitySets.Contains(entitySet.Name))
                {
                    string entityTypeName = "global::" + entitySet.EntityType().FullName();
                    // The doubled braces are format escapes; each get calls CreateQuery with the
                    // entity set name.
                    code.AppendFormat("        public global::Microsoft.OData.Client.DataServiceQuery<{0}> {1} {{ get {{ return CreateQuery<{0}>(\"{1}\"); }} }}{2}", entityTypeName, entitySet.Name, Environment.NewLine);
                }
            }
            code.AppendLine("    }");
        }

        private static string getTypeName(IEdmTypeReference typeReference)
        {
            if (typeReference.IsCollection())
            {
                // Collections recurse on the element type: a collection of nullable Edm.Int32
                // gives "global::System.Int32?[]".
                return getTypeName(typeReference.AsCollection().ElementType()) + "[]";
            }

            string typeName = "global::" + typeReference.FullName();
            // Enums compile to value types, so they start as nullable candidates; structured types
            // are classes and never get "?".
            bool isValueType = typeReference.IsEnum();
            if (typeReference.IsPrimitive())
            {
                Type clrType;
                if (!_clrTypes.TryGetValue(typeReference.PrimitiveKind(), out clrType))
                {
                    clrType = typeof(object);
                }
                typeName = "global::" + clrType.FullName;
                isValueType = clrType.IsValueType;
            }

            // Edm.String stays "global::System.String" even when nullable, while a nullable
            // Edm.Int32 becomes "global::System.Int32?".
            return isValueType && typeReference.IsNullable ? typeName + "?" : typeName;
        }
    }
}
