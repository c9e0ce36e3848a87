using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represent a syntax tree for the conditional expression '<c>condition ? ifTrue : ifFalse</c>'.
    /// </summary>
    public sealed class ConditionalExpression : Expression, IConditionalExpression
    {
        private readonly ITypeSignature returnType;
        private Expression condition;
        private Expression ifTrue;
        private Expression ifFalse;

        internal ConditionalExpression(Expression condition, Expression ifTrue, Expression ifFalse = null)
            : base(condition.GetMethodBody())
        {
            this.Condition = condition;
            this.returnType = ifTrue != null ? ifTrue.ReturnType : ifFalse != null ? ifFalse.ReturnType : this.GetMethodBody().VoidType;
            this.IfTrue = ifTrue;
            this.IfFalse = ifFalse;
        }

        /// <summary>
        /// Gets the condition, i.e. the leftmost operand.
        /// </summary>
        public Expression Condition
        {
            get { return this.condition; }
            private set { this.condition = value; }
        }

        /// <summary>
        /// Gets the expression returned when the condition is true. May be <c>null</c>.
        /// </summary>
        public Expression IfTrue
        {
            get { return this.ifTrue; }
            private set { this.ifTrue = value; }
        }

        /// <summary>
        /// Gets the expression returned when the condition is false. May be <c>null</c>.
        /// </summary>
        public Expression IfFalse
        {
            get { return this.ifFalse; }
            private set { this.ifFalse = value; }
        }

        IExpression IConditionalExpression.Condition => this.Condition;

        IExpression IConditionalExpression.IfTrue => this.IfTrue;

        IExpression IConditionalExpression.IfFalse => this.IfFalse;

        public override bool CanReorder => 
            this.Condition.CanReorder 
            && (this.IfTrue == null || this.IfTrue.CanReorder) 
            && (this.IfFalse == null || this.IfFalse.CanReorder);

        /// <summary>
        /// Gets the node type of this <see cref="Expression"/>.
        /// </summary>
        /// <returns>One of the node types defined in the <see cref="SyntaxElementKind"/> enumeration.</returns>
        public override SyntaxElementKind SyntaxElementKind => SyntaxElementKind.ConditionalExpression;

        /// <summary>
        /// Gets the static type of the expression that this <see cref="Expression"/> represents.
        /// </summary>
        /// <returns>The type signature that represents the static type of the expression.</returns>
        public override ITypeSignature ReturnType => this.returnType;
    }
}
