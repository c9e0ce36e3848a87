using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents a reference to a formal parameter of a method.
    /// </summary>
    public sealed class ParameterExpression : Expression, IParameterExpression
    {
        private ParameterDeclaration _parameter;

        internal ParameterExpression(SyntaxMethodBody methodBody, ParameterDeclaration parameter)
            : base(methodBody)
        {
            Parameter = parameter;
        }

        /// <summary>
        /// Gets the referenced parameter.
        /// </summary>
        public ParameterDeclaration Parameter
        {
            get { return _parameter; }
            private set { _parameter = value; }
        }

        #region IParameterExpression Members

        System.Reflection.ParameterInfo IParameterExpression.Parameter
        {
            get { return this.Parameter.GetSystemParameter(this.GetMethodBody().GenericTypeArguments, this.GetMethodBody().GenericMethodArguments, BindingOptions.Default); }
        }

        #endregion

        #region Expression Implementation
        /// <summary>
        /// Gets a value representing the type of the current <see cref="SyntaxElement"/>. 
        /// The value is of type <see cref="SyntaxElementKind"/>.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.ParameterExpression; }
        }

        /// <summary>
        /// Gets a type representing the expression type. The value is of
        /// type <see cref="ITypeSignature"/>.
        /// </summary>
        public override ITypeSignature ReturnType
        {
            get { return this.Parameter.ParameterType; }
        }

        /// <summary>
        /// Gets a boolean value representing a property of the expression. The value is
        /// <b>true</b> if the expression represents a memory location (e.g. field, 
        /// variable, parameter) or provides support to modify this memory location
        /// (e.g. an unboxing operation or an array element accessor); 
        /// otherwise, it is <b>false</b>.
        /// </summary>
        public override bool IsAddressable        {
            get { return true; }
        }

        /// <summary>
        /// Gets a boolean value representing a property of the expression. The value is
        /// <b>true</b> if consecutive executions expressions (or expressions children of 
        /// the expression) can be reordered (e.g. when the value operation is used as 
        /// on the right side of a <see cref="AssignmentStatement"/>), or <b>false</b> 
        /// otherwise.
        /// </summary>
        public override bool CanReorder
        {
            get { return true; }
        }

        #endregion
    }
}
