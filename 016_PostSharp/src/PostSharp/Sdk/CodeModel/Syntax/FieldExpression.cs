using PostSharp.Extensibility;
using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents a reference to a field, either a static field or a field in an object.
    /// </summary>
    public sealed class FieldExpression : Expression, IFieldExpression
    {
        private IField _field;
        private Expression _instance;
        private bool _isVolatile;
        private AddressAlignment _alignment;

        internal FieldExpression(SyntaxMethodBody methodBody, IField field, Expression instance, bool isVolatile, AddressAlignment alignment)
            : base(methodBody)
        {
            this.Alignment = alignment;
            this.Field = field;
            this.IsVolatile = isVolatile;
            this.Instance = instance;

        }

        /// <summary>
        /// Reference to the referenced field. The value is of type <see cref="IField"/>.
        /// </summary>
        public IField Field
        {
            get { return _field; }
            private set { _field = value; }
        }


        /// <summary>
        /// Represents instance object that contains the field.
        /// </summary>
        public Expression Instance
        {
            get { return _instance; }
            private set { _instance = value; }
        }



        /// <summary>
        /// Defines whether the operation is marked <c>volatile</c>.
        /// </summary>
        public bool IsVolatile
        {
            get { return _isVolatile; }
            private set { _isVolatile = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the operation is aligned.
        /// </summary>
        public AddressAlignment Alignment
        {
            get { return _alignment; }
            private set { _alignment = value; }
        }

        #region IFieldExpression Members

        System.Reflection.FieldInfo IFieldExpression.Field
        {
            get { return this.Field.GetSystemField(this.GetMethodBody().GenericTypeArguments, this.GetMethodBody().GenericMethodArguments, BindingOptions.Default); }
        }

        IExpression IFieldExpression.Instance
        {
            get { return this.Instance; }
        }

        #endregion

        #region Expression Implementation
        /// <summary>
        /// Gets a value representing the type of the current <see cref="SyntaxElement"/>. 
        /// The value is of type <see cref="SyntaxElementKind"/>.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.FieldExpression; }
        }

        /// <summary>
        /// Gets a type representing the expression type. The value is of
        /// type <see cref="ITypeSignature"/>.
        /// </summary>
        public override ITypeSignature ReturnType
        {
            get { return this.Field.FieldType; }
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
            get { return !this.IsVolatile && (this.Instance == null || this.Instance.CanReorder); }
        }

        #endregion
    }
}
