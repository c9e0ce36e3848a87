using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents a built-in IL instruction without any operand that yields a value.
    /// </summary>
    public sealed class ZeroaryExpression : Expression, IZeroaryExpression
    {
        private readonly SyntaxElementKind syntaxElementKind;
        private readonly ITypeSignature type;

        internal ZeroaryExpression( SyntaxMethodBody methodBody, SyntaxElementKind syntaxElementKind, ITypeSignature type  )
            : base( methodBody )
        {
            this.syntaxElementKind = syntaxElementKind;
            this.type = type;
            
        }

        #region Expression Implementation
        /// <summary>
        /// Gets a value representing the type of the current <see cref="SyntaxElement"/>. 
        /// The value is of type <see cref="SyntaxElementKind"/>.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return this.syntaxElementKind; }
        }

        /// <summary>
        /// Gets a type representing the expression type. The value is of
        /// type <see cref="ITypeSignature"/>.
        /// </summary>
        public override ITypeSignature ReturnType
        {
            get { return this.type; }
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
