using System;
using System.CodeDom;

namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public class BeforeCodeCompilationEventArgs : EventArgs
    {
        public BeforeCodeCompilationEventArgs(CodeCompileUnit codeCompileUnit)
        {
            CodeCompileUnit = codeCompileUnit;
        }

        /// <summary>
        /// Settable, so a handler can replace the whole compile unit rather than only edit the one
        /// it was given.
        /// </summary>
        public CodeCompileUnit CodeCompileUnit
        {
            get;
            set;
        }
    }
}
