using PostSharp.Sdk.Binary.Debug;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A local variable of a method body: its ordinal in the body's local signature and its type.
    /// </summary>
    public sealed class LocalVariableDeclaration
    {
        internal LocalVariableDeclaration( MethodBodyDeclaration methodBody, ITypeSignature type, int ordinal )
        {
            this.MethodBody = methodBody;
            this.Type = type;
            this.Ordinal = ordinal;
        }

        public MethodBodyDeclaration MethodBody { get; }

        public ITypeSignature Type { get; set; }

        public int Ordinal { get; }

        public override string ToString() => "V_" + this.Ordinal;
    }

    /// <summary>
    /// A named view of a <see cref="LocalVariableDeclaration"/> inside an <see cref="InstructionBlock"/> (its
    /// lexical scope).
    /// </summary>
    public sealed partial class LocalVariableSymbol : ICustomDebuggingInformationOwner, IDebugLocalVariable
    {
        public LocalVariableSymbol( LocalVariableDeclaration localVariable, string name )
        {
            this.LocalVariable = localVariable;
            this.Name = name;
        }

        public LocalVariableDeclaration LocalVariable { get; }

        public string Name { get; set; }

        public bool IsDebuggerHidden { get; set; }

        public CustomDebuggingInformation CustomDebuggingInformation { get; set; }

        int IDebugLocalVariable.Ordinal => this.LocalVariable.Ordinal;

        ITypeSignature IDebugLocalVariable.Type => this.LocalVariable.Type;

        /// <summary>The block in which the symbol is defined, or <c>null</c> for a symbol in no block.</summary>
        public InstructionBlock Parent { get; internal set; }

        public override string ToString() => this.Name ?? this.LocalVariable.ToString();
    }
}
