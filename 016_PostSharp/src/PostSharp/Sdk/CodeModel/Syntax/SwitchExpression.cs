using System;
using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents a <c>switch</c> that branches to one of several target blocks.
    /// </summary>
    public sealed class SwitchExpression : Expression, ISwitchExpression
    {
        private readonly ITypeSignature voidType;
        private Expression _expression;
        private IBlockExpression[] _targets;

        internal SwitchExpression( Expression expression, IBlockExpression[] cases  ) : base( expression.GetMethodBody() )
        {
            Targets = cases;
            this.voidType = expression.ReturnType.Module.Cache.GetIntrinsic(IntrinsicType.Void);
            Condition = expression;
        }

        /// <summary>
        /// Gets the <c>switch</c> condition expression.
        /// </summary>
        public Expression Condition
        {
            get { return _expression; }
            private set { _expression = value; }
        }

        /// <summary>
        /// Gets the array of target expressions.
        /// </summary>
        public IBlockExpression[] Targets
        {
            get { return _targets; }
            private set { _targets = value; }
        }

        #region ISwitchExpression Members

        IExpression ISwitchExpression.Condition
        {
            get { return this.Condition; }
        }

        System.Collections.Generic.IList<IExpression> ISwitchExpression.Targets
        {
            get { return this.Targets; }
        }

        #endregion

        #region Expression Implementation
        /// <summary>
        /// Gets a value representing the type of the current <see cref="SyntaxElement"/>. 
        /// The value is of type <see cref="SyntaxElementKind"/>.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.SwitchExpression; }
        }

        /// <summary>
        /// Gets a type representing the expression type. The value is of
        /// type <see cref="ITypeSignature"/>.
        /// </summary>
        public override ITypeSignature ReturnType
        {
            get { return voidType; }
        }


        #endregion
    }
}
