using System;
using PostSharp.Reflection.Syntax;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Zeroes out a block of memory.
    /// </summary>
    public sealed class InitBufferExpression : Expression, IInitBufferExpression
    {
        private Expression _destination;
        private bool _isVolatile;
        private AddressAlignment _alignment;
        private Expression _length;


        internal InitBufferExpression( Expression destination, Expression length, bool isVolatile, AddressAlignment alignment ) : base( destination.GetMethodBody() )
        {
            this.Buffer = destination;
            this.Length = length;
            IsVolatile = isVolatile;
            Alignment = alignment;
        }

        /// <summary>
        /// Gets the destination address and size.
        /// </summary>
        public Expression Buffer
        {
            get { return _destination; }
            private set { _destination = value; }
        }

        IExpression IInitBufferExpression.Buffer
        {
            get
            {
                return Buffer;
            }
        }

        IExpression IInitBufferExpression.Length
        {
            get
            {
                return Length;
            }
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

        /// <summary>
        /// Gets the initialized length in bytes.
        /// </summary>
        public Expression Length
        {
            get { return _length; }
            private set { _length = value; }
        }

        #region Expression Implementation
        /// <summary>
        /// Gets a value representing the type of the current <see cref="SyntaxElement"/>. 
        /// The value is of type <see cref="SyntaxElementKind"/>.
        /// </summary>
        public override SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.InitBufferExpression; }
        }

        /// <summary>
        /// Gets a type representing the expression type. The value is of
        /// type <see cref="ITypeSignature"/>.
        /// </summary>
        public override ITypeSignature ReturnType
        {
            get { return this.GetMethodBody().VoidType; }
        }

        #endregion
    }
}
