/*
 * Edits a CodeDOM compile unit in place. It can find a type declaration by a case-insensitive
 * name, add a namespace import to each namespace that lacks it, and append a method to a named
 * type in the first namespace. AddMethodWrapper builds a public method whose body returns the
 * result of calling another method on this with the same arguments. It then passes that method to
 * AddMethod, which locates the target type through GetProxyClientTypeDeclaration.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using Renlerio.Common.Utility;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public static class CodeUnitUtil
    {

        /// <summary>
        /// Returns the first declaration whose name matches under invariant culture with case
        /// ignored, or null when none matches.
        /// </summary>
        public static CodeTypeDeclaration GetProxyClientTypeDeclaration(CodeTypeDeclarationCollection codeTypeDeclarationCollection, string clientTypeName)
        {
            return codeTypeDeclarationCollection.Cast<CodeTypeDeclaration>().FirstOrDefault(declaration => string.Equals(declaration.Name, clientTypeName, StringComparison.InvariantCultureIgnoreCase));
        }

        public static void AddCodeNamespace(CodeCompileUnit codeCompileUnit, string name)
        {
            // An empty Namespaces collection means the import is added nowhere.
            if (codeCompileUnit.Namespaces.Count > 0)
            {
                foreach (CodeNamespace codeNamespace in codeCompileUnit.Namespaces)
                {
                    // The flag is reset for each namespace, so the import is added to every
                    // namespace that does not already have it.
                    bool alreadyExists = false;

                    foreach (var import in codeNamespace.Imports)
                    {
                        CodeNamespaceImport codeNameSpaceImport = import as CodeNamespaceImport;

                        if (codeNameSpaceImport != null)
                        {
                            if (codeNameSpaceImport.Namespace.AreEqual(name))
                            {
                                alreadyExists = true;
                                break;
                            }
                        }
                    }

                    if (!alreadyExists)
                    {
                        codeNamespace.Imports.Add(new CodeNamespaceImport(name));
                    }
                }
            }
        }

        public static void AddMethod(CodeCompileUnit codeCompileUnit, CodeMemberMethod method, string clientTypeName)
        {
            if (codeCompileUnit.Namespaces.Count > 0)
            {
                // Only the first namespace is searched; if the named type is not there, the method
                // is not added and no error is raised.
                CodeTypeDeclaration clientTypeDeclaration = GetProxyClientTypeDeclaration(codeCompileUnit.Namespaces[0].Types, clientTypeName);
                if (clientTypeDeclaration != null)
                {
                    clientTypeDeclaration.Members.Add(method);
                }
            }
        }

        public static void AddMethodWrapper(CodeCompileUnit codeCompileUnit, string wrapperName, string wrappedMethodName, string clientTypeName, Type returnType, params CodeParameterDeclarationExpression[] parameters)
        {
            CodeMemberMethod method = new CodeMemberMethod();
            method.ReturnType = new CodeTypeReference(returnType);
            method.Name = wrapperName;
            // args stays null only when a caller explicitly passes null for parameters.
            CodeExpression[] args = null;
            if (parameters != null)
            {
                List<CodeExpression> paramExpressions = new List<CodeExpression>();
                foreach (CodeParameterDeclarationExpression parameter in parameters)
                {
                    method.Parameters.Add(parameter);
                    // Ref parameters are forwarded with ref so the wrapped call works on the
                    // caller's variable; every other direction, Out included, is passed as a plain
                    // argument reference.
                    if (parameter.Direction == FieldDirection.Ref)
                        paramExpressions.Add(new CodeDirectionExpression(FieldDirection.Ref, new CodeArgumentReferenceExpression(parameter.Name)));
                    else
                        paramExpressions.Add(new CodeArgumentReferenceExpression(parameter.Name));
                }
                args = paramExpressions.ToArray();
            }

            // For example, wrapper Foo with parameters (int a, ref string b) wrapping Bar becomes
            // "public T Foo(int a, ref string b) { return this.Bar(a, ref b); }".
            method.Statements.Add(new CodeMethodReturnStatement(new CodeMethodInvokeExpression(new CodeMethodReferenceExpression(new CodeThisReferenceExpression(), wrappedMethodName), args)));
            method.Attributes = MemberAttributes.Public;
            AddMethod(codeCompileUnit, method, clientTypeName);
        }
    }
}
