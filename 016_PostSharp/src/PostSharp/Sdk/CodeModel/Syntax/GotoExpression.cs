using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Initiates an unconditional transfer of control to a specified address. You cannot
    /// jump into blocks using this instruction; if a nested block is the branch target, then
    /// the goto instruction must be inside that nested scope.
    /// </summary>
    public sealed class GotoExpression : Expression, IGotoExpression
    {
        private InstructionSequence _target;

        internal GotoExpression(SyntaxMethodBody methodBody, InstructionSequence branchTarget)
            : base(methodBody)
        {
            this.Target = branchTarget;
        }

        /// <summary>
        /// The block to which the instructions should branch.
        /// </summary>
        public InstructionSequence Target
        {
            get { return _target; }
            private set { _target = value; }
        }

        #region IGotoExpression Interface

        IBlockExpression IGotoExpression.Target
        {
            get { return this.Target; }
        }

        #endregion

        #region Expression Implementation
        /// <summary>
        /// Gets a value representing the type of the current <see cref="SyntaxElement"/>. 
        /// The value is of type <see cref="SyntaxElementKind"/>.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.GotoExpression; }
        }

        /// <summary>
        /// Gets a type representing the expression type. The value is of
        /// type <see cref="ITypeSignature"/>.
        /// </summary>
        public override ITypeSignature ReturnType
        {
            get { return this.GetMethodBody().VoidType; }
        }


        #endregion
    }
}
