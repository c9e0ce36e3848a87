using System.Collections.Generic;
using System.Reflection;
using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents an expression that creates an instance of an object, i.e. invokes a constructor.
    /// </summary>
    public class NewObjectExpression : Expression, INewObjectExpression
    {
        private ExpressionCollection arguments;
        private IMethod constructor;

        internal NewObjectExpression(SyntaxMethodBody methodBody, IMethod constructor,
                                     ExpressionCollection arguments)
            : base(methodBody)
        {
            this.Arguments = arguments;
            this.Constructor = constructor;
        }

        /// <summary>
        /// Gets the constructor arguments.
        /// </summary>
        /// <value>
        /// A <see cref="ExpressionCollection"/> object.
        /// </value>
        public ExpressionCollection Arguments
        {
            get { return arguments; }
            private set { this.arguments = value; }
        }

        /// <summary>
        /// Gets the <see cref="SyntaxElementKind"/> element, i.e. the specific type of the current
        /// element.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.NewObject; }
        }

        /// <summary>
        /// Gets the type of the value returned by the the current expression.
        /// </summary>
        /// <value>A <see cref="ITypeSignature"/> object.</value>
        public override ITypeSignature ReturnType
        {
            get { return this.Constructor.DeclaringType; }
        }

        /// <summary>
        /// Gets the constructor being called.
        /// </summary>
        /// <value>The value of the property <see cref="Constructor"/>.</value>
        
        public IMethod Constructor
        {
            get { return constructor; }
            private set { this.constructor = value; }
        }

        #region INewObjectExpression Members

        ConstructorInfo INewObjectExpression.Constructor
        {
            get { return (ConstructorInfo)this.Constructor.GetSystemMethod(
                this.GetMethodBody().GenericTypeArguments, 
                this.GetMethodBody().GenericMethodArguments, BindingOptions.Default);
            }
        }

        IList<IExpression> INewObjectExpression.Arguments
        {
            get { return this.Arguments; }
        }
              
        #endregion
    }
}
