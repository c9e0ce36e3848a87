using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents an expression that yields a metadata declaration.
    /// </summary>
    public sealed class MetadataExpression : Expression, IMetadataExpression
    {
        private readonly SyntaxElementKind _syntaxElementKind;
        private readonly ITypeSignature returnType;
        private MetadataDeclaration _declaration;

        internal MetadataExpression( SyntaxMethodBody methodBody, MetadataDeclaration declaration, SyntaxElementKind syntaxElementKind, ITypeSignature type  )
            : base( methodBody )
        {
            this.Declaration = declaration;
            _syntaxElementKind = syntaxElementKind;
            this.returnType = type;

        }

        public MetadataDeclaration Declaration
        {
            get { return _declaration; }
            private set { _declaration = value; }
        }

        System.Reflection.MemberInfo IMetadataExpression.Declaration
        {
            get { return (System.Reflection.MemberInfo)this.Declaration.GetReflectionObjectCore(this.GetMethodBody().GenericTypeArguments, this.GetMethodBody().GenericMethodArguments, BindingOptions.Default); }
        }

        #region Expression Implementation
        /// <summary>
        /// Gets a value representing the type of the current <see cref="SyntaxElement"/>. 
        /// The value is of type <see cref="SyntaxElementKind"/>.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return _syntaxElementKind; }
        }

        /// <summary>
        /// Gets a type representing the expression type. The value is of
        /// type <see cref="ITypeSignature"/>.
        /// </summary>
        public override ITypeSignature ReturnType
        {
            get { return this.returnType; }
        }

        /// <summary>
        /// Gets a boolean value representing a property of the expression. The value is
        /// <b>true</b> if consecutive executions expressions (or expressions children of 
        /// the expression) can be reordered (e.g. when the value operation is used as 
        /// on the right side of a <see cref="AssignmentStatement"/>), or <b>false</b> 
        /// otherwise.
        /// </summary>
        public override bool CanReorder
        {
            get { return true; }
        }

        #endregion
    }
}
