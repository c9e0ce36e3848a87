/*
 * Describes a local variable from debug data by its slot, name and attribute flags. The flags stay
 * private and are exposed only through IsDebuggerHidden.
 */
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.PortablePdb
{
    internal class PortablePdbLocalVariable : IDebugLocalVariable
    {
        private readonly PortablePdbLocalVariableAttributes attributes;

        public PortablePdbLocalVariable( int slot, string variableName, PortablePdbLocalVariableAttributes attributes )
        {
            this.Ordinal = slot;
            this.Name = variableName;
            this.attributes = attributes;
        }

        public string Name { get; }

        /// <summary>
        /// True when the DebuggerHidden bit is present among the flags, whatever other bits are
        /// set.
        /// </summary>
        public bool IsDebuggerHidden => (this.attributes & PortablePdbLocalVariableAttributes.DebuggerHidden) != 0;

        public int Ordinal { get; }

        ITypeSignature IDebugLocalVariable.Type
        {
            // No type is carried for the variable, so reading Type through the interface throws
            // NotSupportedException.
            get { throw new System.NotSupportedException(); }
        }

        public CustomDebuggingInformation? CustomDebuggingInformation { get; set; }

        public override string ToString() => $"{{LocalVariable Slot={this.Ordinal}, Name={this.Name}, Attributes={this.attributes}}}";
    }
}
