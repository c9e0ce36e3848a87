/*
 * Holds a named constant for debug symbols: its value and type signature, fixed by the
 * constructor, and custom debugging information, which alone can be set afterwards.
 */
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.WindowsPdb
{
    public class PdbConstant : IDebugLocalConstant, ICustomDebuggingInformationOwner
    {
        public string Name { get; }

        public object Value { get; }

        public ITypeSignature Type { get; }

        public CustomDebuggingInformation CustomDebuggingInformation { get; set; }

        public PdbConstant(string name, object value, ITypeSignature type)
        {
            this.Name = name;
            this.Value = value;
            this.Type = type;
        }
    }
}
