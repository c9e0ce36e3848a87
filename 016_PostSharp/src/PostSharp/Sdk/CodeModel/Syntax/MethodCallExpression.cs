using System;
using PostSharp.Reflection.Syntax;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents the call to a method.
    /// </summary>
    public sealed class MethodCallExpression : Expression, IMethodCallExpression
    {
        private readonly ITypeSignature returnType;
        private IMethod _method;
        private ExpressionCollection _arguments;
        private bool _isVirtual;
        private bool _isTail;
        private ITypeSignature _constrainedType;
        private Expression _instance;

        internal MethodCallExpression( SyntaxMethodBody methodBody, IMethod method, Expression instance, ExpressionCollection arguments, ITypeSignature returnType, bool isVirtual, bool isTail, ITypeSignature constrainedType ) : base( methodBody )
        {
            this.ConstrainedType = constrainedType;
            this.IsTail = isTail;
            this.IsVirtual = isVirtual;
            this.Method = method;
            this.Instance = instance;
            this.Arguments = arguments;
            arguments.Seal();

            this.returnType =
                (returnType ?? method.ReturnType).MapGenericArguments(
                    method.GetGenericContext(GenericContextOptions.None));
        }

        /// <summary>
        /// Method :  The method that is referenced.
        /// </summary>
        public IMethod Method
        {
            get { return _method; }
            private set { _method = value; }
        }

        

        /// <summary>
        /// Arguments :  The arguments of the method.
        /// </summary>
        public ExpressionCollection Arguments
        {
            get { return _arguments; }
            private set { _arguments = value; }
        }

        

        /// <summary>
        /// IsVirtual :  Is the method virtual.
        /// </summary>
        public bool IsVirtual
        {
            get { return _isVirtual; }
            private set { _isVirtual = value; }
        }

        
        /// <summary>
        /// IsTail :  Signifies if this is a tail call.
        /// </summary>
        public bool IsTail
        {
            get { return _isTail; }
            private set { _isTail = value; }
        }

        /// <summary>
        /// Gets the type on which the call is constrained.
        /// </summary>
        public ITypeSignature ConstrainedType
        {
            get { return _constrainedType; }
            private set { _constrainedType = value; }
        }

        /// <summary>
        /// Gets the instance of the object upon which the method is called, or <b>null</b> if it is a static method.
        /// </summary>
        public Expression Instance
        {
            get { return _instance; }
            private set { _instance = value; }
        }

        #region IMethodCallExpression Members

        System.Reflection.MethodBase IMethodCallExpression.Method
        {
            get { return this.Method.GetSystemMethod(this.GetMethodBody().GenericTypeArguments, this.GetMethodBody().GenericMethodArguments, BindingOptions.Default); }
        }

        IList<IExpression> IMethodCallExpression.Arguments
        {
            get { return this.Arguments; }
        }

        IExpression IMethodCallExpression.Instance
        {
            get { return this.Instance; }
        }

        Type IMethodCallExpression.ConstrainedType
        {
            get
            {
                if ( this.ConstrainedType == null )
                    return null;
                return this.ConstrainedType.GetSystemType( this.GetMethodBody().GenericTypeArguments, this.GetMethodBody().GenericMethodArguments, BindingOptions.Default );
            }
        }

        #endregion

        #region Expression Implementation
        /// <summary>
        /// Gets a value representing the type of the current <see cref="SyntaxElement"/>. 
        /// The value is of type <see cref="SyntaxElementKind"/>.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.MethodCallExpression; }
        }

        /// <summary>
        /// Gets a type representing the expression type. The value is of
        /// type <see cref="ITypeSignature"/>.
        /// </summary>
        public override ITypeSignature ReturnType
        {
            get { return this.returnType; }
        }

        #endregion
    }
}
