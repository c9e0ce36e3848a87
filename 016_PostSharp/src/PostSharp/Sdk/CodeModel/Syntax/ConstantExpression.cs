using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents a constant value.
    /// </summary>
    public sealed class ConstantExpression : Expression, IConstantExpression
    {
        private readonly ITypeSignature returnType;
        private object constant;

        internal ConstantExpression(SyntaxMethodBody methodBody, ITypeSignature type, object value)
            : base(methodBody)
        {
            this.returnType = type;
            this.Value = value;
        }

        /// <summary>
        /// Gets the node type of this <see cref="Expression"/>.
        /// </summary>
        /// <returns>One of the node types defined in the <see cref="SyntaxElementKind"/> enumeration.</returns>
        public override SyntaxElementKind SyntaxElementKind => SyntaxElementKind.ConstantExpression;

        /// <summary>
        /// Gets the static type of the expression that this <see cref="Expression"/> represents.
        /// </summary>
        /// <returns>The type signature that represents the static type of the expression.</returns>
        public override ITypeSignature ReturnType => this.returnType;

        public object Value
        {
            get { return this.constant; }
            private set { this.constant = value; }
        }

        public override bool CanReorder => true;
    }
}
