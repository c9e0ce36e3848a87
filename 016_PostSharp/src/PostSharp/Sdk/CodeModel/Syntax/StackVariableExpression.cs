using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents an expression accessing a local variable.
    /// </summary>
    public class StackVariableExpression : VariableExpression
    {
        private readonly StackVariable localVariable;
        private readonly IExpression value;

        internal StackVariableExpression(SyntaxMethodBody methodBody, StackVariable localVariable, IExpression value )
            : base(methodBody)
        {
            this.localVariable = localVariable;
            this.value = value;
        }

        /// <summary>
        /// Gets the type of the value returned by the the current expression.
        /// </summary>
        /// <value>A <see cref="ITypeSignature"/> object.</value>
        public override ITypeSignature ReturnType
        {
            get { return LocalVariable.VariableType; }
        }

        /// <summary>
        /// Gets the local variable being referenced.
        /// </summary>
        /// <value>The value of the property <see cref="LocalVariable"/>.</value>
        
        public StackVariable LocalVariable
        {
            get { return localVariable; }
        }

        protected override ISyntaxLocalVariable GetVariable()
        {
            return LocalVariable;
        }

        /// <summary>
        /// Gets the expression with which the variable was created, or <b>null</b>.
        /// </summary>
        /// <value>
        /// An <see cref="IExpression"/> or <b>null</b>.
        /// </value>
        public override IExpression TrivialValue
        {
            get { return value; }
        }
    }
}
