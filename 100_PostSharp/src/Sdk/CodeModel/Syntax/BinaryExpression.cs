/*
 * Models a two-operand node in a method body's syntax tree. It keeps the element kind and result
 * type given at construction and exposes its operands both as Expression values and through
 * IBinaryExpression.
 */
using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class BinaryExpression : Expression, IBinaryExpression
    {
        private readonly MethodBodyElementKind syntaxElementKind;
        private readonly ITypeSignature type;

        internal BinaryExpression(SyntaxMethodBody methodBody, MethodBodyElementKind syntaxElementKind, ITypeSignature type, Expression left, Expression right ) : base( methodBody )
        {
            this.syntaxElementKind = syntaxElementKind;
            this.type = type;
            this.Left = left;
            this.Right = right;
        }

        public Expression Left { get; private set; }
        IExpression IBinaryExpression.Left { get { return this.Left; } }

        public Expression Right { get; private set; }
        IExpression IBinaryExpression.Right { get { return this.Right; } }

        public override MethodBodyElementKind MethodBodyElementKind => this.syntaxElementKind;

        public override ITypeSignature ReturnType => this.type;

        /// <summary>
        /// An assignment is never reorderable. Any other kind is reorderable only when every
        /// operand that is present is reorderable, and a null operand does not block it.
        /// </summary>
        public override bool CanReorder
        {
            get
            {
                switch ( syntaxElementKind )
                {
                    case MethodBodyElementKind.Assign:
                        return false;
                    default:
                        return (this.Left == null || this.Left.CanReorder)
                               && (this.Right == null || this.Right.CanReorder);
                }
            }
        }

        /// <summary>
        /// After base.Clone, Left and Right on the copy are replaced with clones of themselves, so
        /// the copy shares no operand subtree with the original; null operands stay null.
        /// </summary>
        internal override Expression Clone()
        {
            BinaryExpression clone = (BinaryExpression) base.Clone();
            clone.Left = clone.Left?.Clone();
            clone.Right = clone.Right?.Clone();
            return clone;
        }
    }
}
