/*
 * Represents a conditional node of the syntax tree: a condition with an optional true branch and
 * an optional false branch, all sharing the condition's method body. Its result type is fixed when
 * it is built, and it can be reordered only if every part that is present can be.
 */
#region

using PostSharp.Reflection.MethodBody;

#endregion

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class ConditionalExpression : Expression, IConditionalExpression
    {
        private readonly ITypeSignature type;

        /// <summary>
        /// The condition must be non-null because its ParentMethodBody is read before any other
        /// step.
        /// </summary>
        internal ConditionalExpression(Expression condition, Expression ifTrue, Expression ifFalse = null)
            : base(condition.ParentMethodBody)
        {
            this.Condition = condition;
            // The result type comes from the true branch, then the false branch, then the body's
            // void type. For example, if ifTrue is null and ifFalse returns int, the type is int;
            // if both are null, the type is void.
            this.type = ifTrue != null ? ifTrue.ReturnType : ifFalse != null ? ifFalse.ReturnType : this.ParentMethodBody.VoidType;
            this.IfTrue = ifTrue;
            this.IfFalse = ifFalse;
        }

        public Expression Condition { get; private set; }
        public Expression IfTrue { get; private set; }
        public Expression IfFalse { get; private set; }


        IExpression IConditionalExpression.Condition => this.Condition;

        IExpression IConditionalExpression.IfTrue => this.IfTrue;

        IExpression IConditionalExpression.IfFalse => this.IfFalse;

        /// <summary>
        /// A missing branch counts as reorderable, so with no branches the result depends only on
        /// Condition.CanReorder.
        /// </summary>
        public override bool CanReorder => this.Condition.CanReorder && (this.IfTrue == null || this.IfTrue.CanReorder) &&
                                           (this.IfFalse == null || this.IfFalse.CanReorder);

        public override MethodBodyElementKind MethodBodyElementKind => MethodBodyElementKind.ConditionalExpression;

        public override ITypeSignature ReturnType => this.type;
    }
}
