/*
 * Compiles a CodeDOM unit with a given provider and compiler options, either to a file whose bytes
 * are returned or straight into an in-memory Assembly. GetCompiledAssemblyBytes provisions a fresh
 * root directory and builds an output path inside it. It then creates a separate AppDomain,
 * obtains a CompilationUtil instance through it by assembly and type name, and calls
 * CompileAndReturnBytes on that instance. The domain is unloaded afterwards. Both compile paths
 * throw ProxyGenerationException when the compiler reports errors, listing each entry's number and
 * text.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using Renlerio.Common.IO;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    [Serializable]
    public class CompilationUtil
    {
        public static byte[] GetCompiledAssemblyBytes(CodeCompileUnit codeCompileUnit, CodeDomProvider codeDomProvider, string[] paramArgs)
        {
            // The provisioner is disposed when the using block ends, which is after the compiled
            // bytes have been read.
            using (DirectoryProvisioner directoryProvisioner = new DirectoryProvisioner(DirectoryProvisioner.CreateBehavior.NewRootDirectory))
            {
                var rootDirectory = directoryProvisioner.CreateRootDirectory();

                // The output path is the root directory joined with a GUID's string form and has
                // no file extension.
                string assemblyFilePath = string.Concat(rootDirectory, Path.DirectorySeparatorChar, new Guid());

                // The finally block unloads this domain even when instance creation or compilation
                // throws.
                AppDomain compilationDomain = AppDomain.CreateDomain("CompilationDomain");
                try
                {
                    CompilationUtil wrapper = (CompilationUtil)compilationDomain.CreateInstanceAndUnwrap("Renlerio.MPC.Utilities.DynamicServiceProxy", "Renlerio.MPC.Utilities.DynamicServiceProxy.CompilationUtil");

                    byte[] compileAssemblyBytes = wrapper.CompileAndReturnBytes(codeCompileUnit, codeDomProvider, paramArgs, assemblyFilePath);

                    return compileAssemblyBytes;
                }
                finally
                {
                    AppDomain.Unload(compilationDomain);
                }
            }
        }

        public byte[] CompileAndReturnBytes(CodeCompileUnit codeCompileUnit, CodeDomProvider codeDomProvider, string[] paramArgs, string assemblyFilePath)
        {
            CompilerParameters compilerParameters = new CompilerParameters(paramArgs);
            compilerParameters.OutputAssembly = assemblyFilePath;
            // Compiling to disk makes the compiler write OutputAssembly, which is then read back
            // as the returned bytes.
            compilerParameters.GenerateInMemory = false;
            CompilerResults compilerResults = codeDomProvider.CompileAssemblyFromDom(compilerParameters, codeCompileUnit);
            if (compilerResults.Errors.HasErrors)
            {
                // The count and the listed messages cover every entry in Errors, and that
                // collection can include warnings as well as errors.
                throw new ProxyGenerationException(string.Format("{0} errors while compiling the assembly: {1}", compilerResults.Errors.Count, getFormattedCompilerErrorMessages(compilerResults.Errors)));
            }

            return File.ReadAllBytes(assemblyFilePath);
        }

        public static Assembly CompileAndReturnAssembly(CodeCompileUnit codeCompileUnit, CodeDomProvider codeDomProvider, string[] paramArgs)
        {
            CompilerParameters compilerParameters = new CompilerParameters(paramArgs);
            // Compiling in memory writes no output path, so the assembly is taken from
            // CompiledAssembly instead.
            compilerParameters.GenerateInMemory = true;
            CompilerResults compilerResults = codeDomProvider.CompileAssemblyFromDom(compilerParameters, codeCompileUnit);
            if (compilerResults.Errors.HasErrors)
            {
                throw new ProxyGenerationException(string.Format("{0} errors while compiling the assembly: {1}", compilerResults.Errors.Count, getFormattedCompilerErrorMessages(compilerResults.Errors)));
            }
            return compilerResults.CompiledAssembly;
        }

        /// <summary>
        /// Each entry becomes "number:text" followed by a newline, for example "CS1002:; expected".
        /// </summary>
        private static string getFormattedCompilerErrorMessages(IList compilerErrorCollection)
        {
            StringBuilder messageString = new StringBuilder();
            foreach (CompilerError compilerError in compilerErrorCollection)
            {
                messageString.AppendFormat("{0}:{1}{2}", compilerError.ErrorNumber, compilerError.ErrorText, Environment.NewLine);
            }
            return messageString.ToString();
        }
    }
}
