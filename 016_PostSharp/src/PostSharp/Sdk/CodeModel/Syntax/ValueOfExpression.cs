using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Dereferences a managed pointer and yields the referenced value. 
    /// </summary>
    public sealed class ValueOfExpression : UnaryExpression, IValueOfExpression
    {
        private AddressAlignment _alignment;
        private bool _isVolatile;

        internal ValueOfExpression(SyntaxMethodBody methodBody, ITypeSignature type, Expression operand, bool isVolatile, AddressAlignment alignment)
            : base(methodBody, SyntaxElementKind.ValueOfExpression, type, operand)
        {
            IsVolatile = isVolatile;
            Alignment = alignment;
        }

        /// <summary>
        /// Gets a value indicating whether the operation is aligned.
        /// </summary>
        public AddressAlignment Alignment
        {
            get { return _alignment; }
            private set { _alignment = value; }
        }

        /// <summary>
        /// Defines whether the operation is marked <c>volatile</c>.
        /// </summary>
        public bool IsVolatile
        {
            get { return _isVolatile; }
            private set { _isVolatile = value; }
        }
    }
}
