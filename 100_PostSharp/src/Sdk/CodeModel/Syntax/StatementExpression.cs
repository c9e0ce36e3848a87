/*
 * Wraps one expression as a statement inside an instruction sequence. The statement is linked to
 * its neighbours through PreviousSibling and NextSibling, which SyntaxInstructionSequence sets
 * when it appends. The statement's own type is always void, whatever the wrapped expression
 * returns.
 */
#region

using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;

#endregion

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class StatementExpression : Expression, ILinkedListNode<IExpression>, IStatementExpression
    {
        internal StatementExpression(SyntaxMethodBody methodBody, IExpression expression)
            : base(methodBody)
        {
            this.Expression = expression;
        }

        public StatementExpression PreviousSibling { get; internal set; }

        public StatementExpression NextSibling { get; internal set; }


        public IExpression Expression { get; internal set; }

        public override MethodBodyElementKind MethodBodyElementKind => MethodBodyElementKind.StatementExpression;

        /// <summary>
        /// Void is looked up in the module's intrinsic cache rather than taken from the wrapped
        /// expression.
        /// </summary>
        public override ITypeSignature ReturnType => this.ParentMethodBody.Module.Cache.GetIntrinsic(IntrinsicType.Void);

        IStatementExpression IStatementExpression.PreviousSibling => this.PreviousSibling;

        IStatementExpression IStatementExpression.NextSibling => this.NextSibling;

        /// <summary>
        /// The linked-list node yields the statement itself, not the wrapped Expression, so walkers
        /// see statement nodes.
        /// </summary>
        IExpression ILinkedListNode<IExpression>.Value => this;

        ILinkedListNode<IExpression> ILinkedListNode<IExpression>.Previous => this.PreviousSibling;

        ILinkedListNode<IExpression> ILinkedListNode<IExpression>.Next => this.NextSibling;
    }
}
