using System;
using PostSharp.Collections;
using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents a statement expression in IL-like AST.
    /// </summary>
    public sealed class StatementExpression : Expression, ILinkedListNode<IExpression>, IStatementExpression
    {
        private StatementExpression previousSibling, nextSibling;
        private IExpression expression;

        internal StatementExpression(SyntaxMethodBody methodBody, IExpression expression)
            : base(methodBody)
        {
            this.Expression = expression;
        }

        /// <summary>
        /// Gets the expression immediately preceding the current expression, or <b>null</b> if the 
        /// current expression is the first one in its collection.
        /// </summary>
        public StatementExpression PreviousSibling
        {
            get { return this.previousSibling; }
            internal set { this.previousSibling = value; }
        }

        /// <summary>
        /// Gets the expression immediately following the current expression, or <b>null</b> if the 
        /// current expression is the last one in its collection.
        /// </summary>
        public StatementExpression NextSibling
        {
            get { return this.nextSibling; }
            internal set { this.nextSibling = value; }
        }

        /// <summary>
        /// Gets the expression to which the current <see cref="StatementExpression"/> applies, i.e.
        /// the current <see cref="StatementExpression"/> adds a statement semantic to the current <see cref="Expression"/> but is
        /// not necessary to evaluate it.
        /// </summary>
        public IExpression Expression
        {
            get { return this.expression; }
            internal set { this.expression = value; }
        }

        public override SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.Statement; }
        }

        public override ITypeSignature ReturnType
        {
            get { return this.GetMethodBody().Module.Cache.GetIntrinsic(IntrinsicType.Void); }
        }

        IStatementExpression IStatementExpression.PreviousSibling
        {
            get { return this.PreviousSibling; }
        }

        IStatementExpression IStatementExpression.NextSibling
        {
            get { return this.NextSibling; }
        }

        IExpression ILinkedListNode<IExpression>.Value
        {
            get { return this; }
        }

        ILinkedListNode<IExpression> ILinkedListNode<IExpression>.Previous
        {
            get { return this.PreviousSibling; }
        }

        ILinkedListNode<IExpression> ILinkedListNode<IExpression>.Next
        {
            get { return this.NextSibling; }
        }
    }
}
