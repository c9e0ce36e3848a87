/*
 * Represents taking the address of an operand as a unary syntax node of kind AddressOf, and
 * records whether the resulting reference is read-only.
 */
using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class AddressOfExpression : UnaryExpression, IAddressOfExpression
    {
        internal AddressOfExpression( SyntaxMethodBody methodBody, ITypeSignature type, Expression operand, bool isReadOnly ) : base( methodBody, MethodBodyElementKind.AddressOf, type, operand )
        {
            this.IsReadOnly = isReadOnly;
        }

        public bool IsReadOnly { get; private set; }

    }
}
