/*
 * Tests for CodeUnitUtil and CompilationUtil built on a small CodeDOM unit, a class
 * Generated.Client whose GetAnswer(offset) returns 40 + offset. They cover adding imports and a
 * wrapper method, compiling to a loaded assembly or to bytes, compile errors raising
 * ProxyGenerationException that names the compiler code, and warnings not failing either path.
 */
using System;
using System.CodeDom;
using System.Reflection;
using Microsoft.CSharp;
using Renlerio.MPC.Utilities.DynamicServiceProxy;
using Xunit;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy.Tests
{
    public class CompilationTests
    {
        /// <summary>
        /// System.dll is the only extra reference these snippets need.
        /// </summary>
        private static readonly string[] _references = { "System.dll" };

        private static CodeCompileUnit createClientUnit()
        {
            // Final keeps the CodeDOM C# output non-virtual; without it the method would be
            // emitted as virtual.
            var answer = new CodeMemberMethod { Name = "GetAnswer", ReturnType = new CodeTypeReference(typeof(int)), Attributes = MemberAttributes.Public | MemberAttributes.Final };
            answer.Parameters.Add(new CodeParameterDeclarationExpression(typeof(int), "offset"));
            answer.Statements.Add(new CodeMethodReturnStatement(new CodeBinaryOperatorExpression(new CodePrimitiveExpression(40), CodeBinaryOperatorType.Add, new CodeArgumentReferenceExpression("offset"))));
            var client = new CodeTypeDeclaration("Client");
            client.Members.Add(answer);
            var codeNamespace = new CodeNamespace("Generated");
            codeNamespace.Types.Add(client);
            var codeCompileUnit = new CodeCompileUnit();
            codeCompileUnit.Namespaces.Add(codeNamespace);
            return codeCompileUnit;
        }

        [Fact]
        public void AddedWrapperReturnsWhatTheWrappedMethodReturns()
        {
            CodeCompileUnit codeCompileUnit = createClientUnit();
            CodeUnitUtil.AddCodeNamespace(codeCompileUnit, "System");
            // The second import differs only in case, and the Single assertion below expects it to
            // be dropped, so duplicate namespaces are matched ignoring case.
            CodeUnitUtil.AddCodeNamespace(codeCompileUnit, "system");
            CodeUnitUtil.AddMethodWrapper(codeCompileUnit, "Wrapper", "GetAnswer", "client", typeof(int), new CodeParameterDeclarationExpression(typeof(int), "offset"));

            Assembly assembly = CompilationUtil.CompileAndReturnAssembly(codeCompileUnit, new CSharpCodeProvider(), _references);

            Assert.Single(codeCompileUnit.Namespaces[0].Imports);
            object client = Activator.CreateInstance(assembly.GetType("Generated.Client"));
            // Wrapper(2) forwards to GetAnswer(2), which gives 40 + 2 = 42.
            Assert.Equal(42, client.GetType().GetMethod("Wrapper").Invoke(client, new object[] { 2 }));
        }

        [Fact]
        public void CompiledAssemblyBytesLoad()
        {
            byte[] assemblyBytes = CompilationUtil.GetCompiledAssemblyBytes(createClientUnit(), new CSharpCodeProvider(), _references);

            // Assembly.Load(byte[]) succeeding shows the bytes are a whole assembly image.
            Assert.NotNull(Assembly.Load(assemblyBytes).GetType("Generated.Client"));
        }

        [Fact]
        public void CompileErrorRaisesProxyGenerationExceptionNamingIt()
        {
            // The undeclared name missing triggers compiler error CS0103, which both compile paths
            // must put into the exception message.
            var broken = new CodeSnippetCompileUnit("public class Broken { int _value = missing; }");

            var inMemory = Assert.Throws<ProxyGenerationException>(() => CompilationUtil.CompileAndReturnAssembly(broken, new CSharpCodeProvider(), _references));
            var toBytes = Assert.Throws<ProxyGenerationException>(() => CompilationUtil.GetCompiledAssemblyBytes(broken, new CSharpCodeProvider(), _references));

            Assert.Contains("CS0103", inMemory.Message);
            Assert.Contains("CS0103", toBytes.Message);
        }

        [Fact]
        public void CompileWarningsDoNotFailTheCompilation()
        {
            // Calling a member marked [System.Obsolete] gives warning CS0612 only, so both compile
            // paths must still succeed.
            var warned = new CodeSnippetCompileUnit("public class Warned { [System.Obsolete] void Old() { } void Use() { Old(); } }");

            Assert.NotNull(CompilationUtil.CompileAndReturnAssembly(warned, new CSharpCodeProvider(), _references).GetType("Warned"));
            Assert.NotEmpty(CompilationUtil.GetCompiledAssemblyBytes(warned, new CSharpCodeProvider(), _references));
        }
    }
}
