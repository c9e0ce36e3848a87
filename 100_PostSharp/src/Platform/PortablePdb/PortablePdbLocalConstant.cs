/*
 * Carries a named local constant from debug data, with its type signature and value fixed at
 * construction. Optional custom debugging information can be set afterwards.
 */
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.PortablePdb
{
    internal class PortablePdbLocalConstant : IDebugLocalConstant
    {
        public PortablePdbLocalConstant( string constantName, ITypeSignature type, object constantValue )
        {
            this.Name = constantName;
            this.Type = type;
            this.Value = constantValue;
        }

        public string Name { get; }

        public object Value { get; }

        public ITypeSignature Type { get; }

        public CustomDebuggingInformation? CustomDebuggingInformation { get; set; }
    }
}
