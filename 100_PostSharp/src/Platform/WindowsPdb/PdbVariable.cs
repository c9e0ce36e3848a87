/*
 * Holds one local variable's debug-symbol data: name, debugger-hidden flag, ordinal and type
 * signature, all fixed by the constructor, plus a settable CustomDebuggingInformation slot that is
 * null until assigned.
 */
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.WindowsPdb
{
    public class PdbVariable : IDebugLocalVariable, ICustomDebuggingInformationOwner
    {
        public string Name { get; }

        public bool IsDebuggerHidden { get; }

        public int Ordinal { get; }

        public ITypeSignature Type { get; }

        public CustomDebuggingInformation CustomDebuggingInformation { get; set; }

        public PdbVariable(string name, bool isDebuggerHidden, int ordinal, ITypeSignature type)
        {
            this.Name = name;
            this.IsDebuggerHidden = isDebuggerHidden;
            this.Ordinal = ordinal;
            this.Type = type;
        }
    }
}
