/*
 * Represents filling a buffer, given by a destination expression and a length expression, as a
 * syntax node with volatile and alignment flags. The node yields no value. Unlike nodes that
 * receive a method body directly, it takes the body from its destination expression.
 */
using System;
using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class InitBufferExpression : Expression, IInitBufferExpression
    {
        /// <summary>
        /// The body is read from destination.ParentMethodBody in the base call, so destination must
        /// not be null; a null destination fails before any property is set.
        /// </summary>
        internal InitBufferExpression(Expression destination, Expression length, bool isVolatile, AddressAlignment alignment)
            : base(destination.ParentMethodBody)
        {
            Buffer = destination;
            Length = length;
            IsVolatile = isVolatile;
            this.Alignment = alignment;
            
        }

        public Expression Buffer { get; private set; }
        IExpression IInitBufferExpression.Buffer
        {
            get { return this.Buffer; }
        }

        IExpression IInitBufferExpression.Length
        {
            get { return Length; }
        }

        public bool IsVolatile { get; private set; }

        public AddressAlignment Alignment { get; private set; }

        public Expression Length { get; private set; }

        #region IMethodBodyElement Members

        public override MethodBodyElementKind MethodBodyElementKind
        {
            get { return MethodBodyElementKind.InitBufferExpression; }
        }

        #endregion

        /// <summary>
        /// Filling a buffer produces no result, so the type is the body's void type regardless of
        /// the buffer or length expressions.
        /// </summary>
        public override ITypeSignature ReturnType
        {
            get
            {
                return this.ParentMethodBody.VoidType;
            }
        }
    }
}
