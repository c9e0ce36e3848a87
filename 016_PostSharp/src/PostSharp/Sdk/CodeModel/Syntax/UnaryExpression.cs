using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents an unary operation, i.e. an operation with one operand.
    /// </summary>
    public class UnaryExpression : Expression, IUnaryExpression
    {
        private readonly SyntaxElementKind syntaxElementKind;
        private readonly ITypeSignature returnType;
        private Expression value;

        internal UnaryExpression(SyntaxMethodBody methodBody, SyntaxElementKind syntaxElementKind, ITypeSignature type, Expression operand)
            : base(methodBody)
        {
            this.syntaxElementKind = syntaxElementKind;
            this.returnType = type;
            this.Value = operand;
        }

        /// <summary>
        /// Gets the value over which the unary operator is being applied.
        /// </summary>
        /// <value>The value of the property <see cref="Value"/>.</value>
        public Expression Value
        {
            get { return value; }
            private set { this.value = value; }
        }

        IExpression IUnaryExpression.Value
        {
            get
            {
                return this.Value;
            }
        }

        /// <summary>
        /// Gets the <see cref="SyntaxElementKind"/> element, i.e. the specific type of the current
        /// element.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return this.syntaxElementKind; }
        }

        /// <summary>
        /// Gets the type of the value returned by the the current expression.
        /// </summary>
        /// <value>A <see cref="ITypeSignature"/> object.</value>
        public override ITypeSignature ReturnType
        {
            get { return returnType; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can be reordered safely, i.e. evaluated
        /// after method calls.
        /// </summary>
        /// <value>
        /// <b>true</b> if the current instance can be reordered safely; otherwise, <b>false</b>.
        /// </value>
        public override bool CanReorder
        {
            get
            {
                switch(syntaxElementKind)
                {
                        // Address-of operations can never be reordered.
                    case SyntaxElementKind.AddressOf:
                    case SyntaxElementKind.GetReference:
                        return false;

                    default:
                        return value.CanReorder;
                }
            }
        }

        internal override Expression CloneForReorder()
        {
            UnaryExpression clone = (UnaryExpression)base.CloneForReorder();
            if (clone.Value != null) clone.Value = clone.Value.CloneForReorder();
            return clone;
        }


    }
}
