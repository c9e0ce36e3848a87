using PostSharp.Sdk.Binary.Debug;

namespace PostSharp.Sdk.CodeModel.Symbols
{
    /// <summary>
    /// Provides debug information about a local constant in the debugger. This information
    /// is specific to PostSharp debugger support and cannot be serialized to PDB.
    /// </summary>
    public sealed class LocalConstantSymbol : IDebugLocalConstant, ICustomDebuggingInformationOwner
    {
        private string name;
        private ITypeSignature type;

        internal LocalConstantSymbol( string name, ITypeSignatureDeclaration type, object value )
        {
            this.name = name;
            this.type = type;
            this.Value = value;
        }


        /// <summary>
        /// Gets or sets the name of the local variable.
        /// </summary>
        public string Name
        {
            get { return this.name; }
            set { this.name = value; }
        }

        /// <summary>
        /// Gets or sets the value of the local constant.
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Gets or sets the type of the local variable.
        /// </summary>
        public ITypeSignature Type
        {
            get { return this.type; }
            set { this.type = value; }
        }

        /// <summary>
        /// Gets or sets the custom debugging information of the local constant.
        /// </summary>
        public CustomDebuggingInformation CustomDebuggingInformation { get; set; }
    }
}
