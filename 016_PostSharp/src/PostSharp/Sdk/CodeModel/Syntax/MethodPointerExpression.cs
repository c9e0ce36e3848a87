using PostSharp.Reflection.Syntax;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents the pointer to a method
    /// </summary>
    public sealed class MethodPointerExpression : Expression, IMethodPointerExpression
    {
        private readonly ITypeSignature returnType;
        private Expression _instance;
        private IMethod _method;

        internal MethodPointerExpression( SyntaxMethodBody methodBody, IMethod method, Expression instance ) : base( methodBody )
        {
            Instance = instance;
            Method = method;

            returnType = new MethodPointerTypeSignature(new MethodSignature(method));
        }


        /// <summary>
        /// Instance :  The instance expression.
        /// </summary>
        public Expression Instance
        {
            get { return _instance; }
            private set { _instance = value; }
        }

        /// <summary>
        /// Method :  The method that is referenced.
        /// </summary>
        public IMethod Method
        {
            get { return _method; }
            private set { _method = value; }
        }

        #region IMethodPointerExpression Members

        IExpression IMethodPointerExpression.Instance
        {
            get { return this.Instance; }
        }

        System.Reflection.MethodBase IMethodPointerExpression.Method
        {
            get { return this.Method.GetSystemMethod(this.GetMethodBody().GenericTypeArguments, this.GetMethodBody().GenericMethodArguments, BindingOptions.Default); }
        }

        #endregion

        #region Expression Implementation
        /// <summary>
        /// Gets a value representing the type of the current <see cref="SyntaxElement"/>. 
        /// The value is of type <see cref="SyntaxElementKind"/>.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.MethodPointerExpression; }
        }

        /// <summary>
        /// Gets a type representing the expression type. The value is of
        /// type <see cref="ITypeSignature"/>.
        /// </summary>
        public override ITypeSignature ReturnType
        {
            get { return returnType; }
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
