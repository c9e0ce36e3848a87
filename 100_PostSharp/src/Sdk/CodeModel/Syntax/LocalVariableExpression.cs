/*
 * Represents a read of a declared local variable as an expression. Its type comes from the wrapped
 * symbol's variable, and the symbol is what the base variable expression receives through
 * GetVariable.
 */
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public class LocalVariableExpression : VariableExpression
    {
        private readonly LocalVariableSymbol localVariable;
        /// <summary>
        /// Stored as given and exposed unchanged as TrivialValue; this class never computes or
        /// updates it.
        /// </summary>
        private readonly IExpression trivialValue;

        internal LocalVariableExpression( SyntaxMethodBody methodBody, LocalVariableSymbol localVariable, IExpression value ) : base( methodBody )
        {
            this.localVariable = localVariable;
            this.trivialValue = value;
        }

        public override ITypeSignature ReturnType => this.localVariable.LocalVariable.Type;

        /// <summary>
        /// Returns the <see cref="ILocalVariable"/> denoted by the current expression.
        /// </summary>
        protected override ILocalVariable GetVariable()
        {
            return this.localVariable;
        }

        public override IExpression TrivialValue => this.trivialValue;
    }
}
