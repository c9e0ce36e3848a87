using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{                      
    /// <summary>    
    /// Represent a binary expression, which applies a binary operator over two operands.
    /// </summary>
    public sealed class BinaryExpression : Expression, IBinaryExpression
    {
        private readonly SyntaxElementKind syntaxElementKind;
        private readonly ITypeSignature returnType;
        private Expression left;
        private Expression right;

        internal BinaryExpression( SyntaxMethodBody methodBody, SyntaxElementKind syntaxElementKind, ITypeSignature type, Expression left, Expression right )
            : base( methodBody )
        {
            this.syntaxElementKind = syntaxElementKind;
            this.returnType = type;
            this.Left = left;
            this.Right = right;
        }

        /// <summary>
        /// Gets the left operand of the current <see cref="BinaryExpression"/>
        /// </summary>
        /// <value>
        /// The left operand of the current <see cref="BinaryExpression"/>
        /// </value>
        
        public Expression Left
        {
            get { return left; }
            private set { this.left = value; }
        }

        /// <summary>
        /// Gets the right operand of the current <see cref="BinaryExpression"/>
        /// </summary>
        /// <value>
        /// The right operand of the current <see cref="BinaryExpression"/>
        /// </value>
        
        public Expression Right
        {
            get { return right; }
            private set { this.right = value; }
        }

        IExpression IBinaryExpression.Left
        {
            get
            {
                return this.Left;
            }
        }
  
        IExpression IBinaryExpression.Right
        {
            get { return this.Right; }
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
                switch(this.syntaxElementKind)
                {
                    case SyntaxElementKind.ArrayElementAccess:
                        return false;

                    default:
                        return ( left == null || left.CanReorder ) &&
                            ( right == null || right.CanReorder );
                }


            }
        }

        internal override  Expression CloneForReorder()
        {
            BinaryExpression clone = (BinaryExpression) base.CloneForReorder();
            if ( clone.Left != null )
                clone.Left = clone.Left.CloneForReorder();
            if ( clone.Right != null )
                clone.Right = clone.Right.CloneForReorder();
            
            return clone;
                
        }

    }


}
