using PostSharp.Reflection.Syntax;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents the instantiation of the a new empty array.
    /// </summary>
    public sealed class NewArrayExpression : Expression, INewArrayExpression
    {
        private readonly ITypeSignature returnType;
        private Expression size;
        private ITypeSignature elementType;

        internal NewArrayExpression( Expression size, ITypeSignature elementType ) : base( size.GetMethodBody() )
        {
            Length = size;
            ElementType = elementType;
            this.returnType = new ArrayTypeSignature(elementType);
        }

        /// <summary>
        /// Gets the number of elements of the array.
        /// </summary>
        public Expression Length
        {
            get { return size; }
            private set { size = value; }
        }

        /// <summary>
        /// Gets the type of the element of the array.
        /// </summary>
        public ITypeSignature ElementType
        {
            get { return elementType; }
            private set { elementType = value; }
        }

        #region INewArrayExpression Members

        IExpression INewArrayExpression.Length
        {
            get { return this.Length; }
        }

        System.Type INewArrayExpression.ElementType
        {
            get { return this.ElementType.GetSystemType(this.GetMethodBody().GenericTypeArguments, this.GetMethodBody().GenericMethodArguments, BindingOptions.Default); }
        }

        #endregion

        #region Expression Implementation
        /// <summary>
        /// Gets a value representing the type of the current <see cref="SyntaxElement"/>. 
        /// The value is of type <see cref="SyntaxElementKind"/>.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.NewArrayExpression; }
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
