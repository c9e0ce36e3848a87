using System;
using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents an expression accessing a local variable.
    /// </summary>
    public class LocalVariableExpression : VariableExpression
    {
        private readonly LocalVariableSymbol localVariable;
        private readonly IExpression value;

        internal LocalVariableExpression(SyntaxMethodBody methodBody, LocalVariableSymbol localVariable, IExpression value )
            : base(methodBody)
        {
            this.localVariable = localVariable;
            this.value = value;
        }


        /// <summary>
        /// Gets the type of the value returned by the current expression.
        /// </summary>
        /// <value>A <see cref="ITypeSignature"/> object.</value>
        public override ITypeSignature ReturnType
        {
            get { return localVariable.LocalVariable.Type; }
        }

        protected override ISyntaxLocalVariable GetVariable()
        {
            return this.localVariable;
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
