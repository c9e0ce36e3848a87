/*
 * Wraps a StackVariable as an expression. The type is the variable's signature type, GetVariable
 * hands that same variable to the base variable expression, and the trivial value given at
 * construction is returned as is.
 */
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public class StackVariableExpression : VariableExpression
    {
        private readonly StackVariable localVariable;
        /// <summary>
        /// Stored as given and exposed unchanged through TrivialValue; this class never recomputes
        /// it.
        /// </summary>
        private readonly IExpression trivialValue;

        internal StackVariableExpression( SyntaxMethodBody methodBody, StackVariable localVariable, IExpression value ) : base( methodBody )
        {
            this.localVariable = localVariable;
            this.trivialValue = value;
        }

        public override ITypeSignature ReturnType => this.LocalVariable.VariableType;

        public StackVariable LocalVariable => this.localVariable;

        /// <summary>
        /// Returns the <see cref="ILocalVariable"/> denoted by the current expression.
        /// </summary>
        protected override ILocalVariable GetVariable()
        {
            return this.LocalVariable;
        }

        public override IExpression TrivialValue
        {
            get { return this.trivialValue; }
        }
    }
}
