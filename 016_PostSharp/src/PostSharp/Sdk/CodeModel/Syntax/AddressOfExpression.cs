using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// A unary operation returning the address of the provided lvalue.
    /// </summary>
    public sealed class AddressOfExpression : UnaryExpression, IAddressOfExpression
    {
        /// <summary>
        /// Initializes a new <see cref="AddressOfExpression"/>.
        /// </summary>
        internal AddressOfExpression(SyntaxMethodBody methodBody, ITypeSignature type, Expression operand, bool isReadOnly)
            : base(methodBody, SyntaxElementKind.AddressOf, type, operand)
        {
            this.IsReadOnly = isReadOnly;
        }

        /// <summary>
        /// Gets a value indicating whether the retreived address will only be used in a read-only
        /// manner, typically not between threads.
        /// </summary>
        /// <value>
        /// <b>true</b> if the retreived address is read-only; otherwise, <b>false</b>.
        /// </value>
        public bool IsReadOnly { get; private set; }
    }
}
