using System.Diagnostics.CodeAnalysis;
using PostSharp.Reflection.Syntax;

namespace  PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Represents a syntax tree for copying a block of memory.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1724")]
    public sealed class CopyBufferExpression : Expression, ICopyBufferExpression
    {
        private readonly ITypeSignature returnType;
        private Expression source;
        private Expression destination;
        private Expression length;
        private bool isVolatile;
        private AddressAlignment alignment;

        internal CopyBufferExpression(Expression source, Expression destination, Expression length, bool isVolatile, AddressAlignment alignment)
                       : base(source.GetMethodBody())
        {
            this.Alignment = alignment;
            this.IsVolatile = isVolatile;
            this.Source = source;
            this.Destination = destination;
            this.Length = length;
            returnType = source.ReturnType.Module.Cache.GetIntrinsic(IntrinsicType.Void);
        }

        /// <summary>
        /// Gets the pointer to  the source block.
        /// </summary>
        public Expression Source
        {
            get { return this.source; }
            private set { this.source = value; }
        }

        /// <summary>
        /// Gets the pointer to the destination block.
        /// </summary>
        public Expression Destination
        {
            get { return this.destination; }
            private set { this.destination = value; }
        }

        /// <summary>
        /// Gets the length of the block.
        /// </summary>
        public Expression Length
        {
            get { return this.length; }
            private set { this.length = value; }
        }

        /// <summary>
        /// Indicates whether the block location is volatile.
        /// </summary>
        public bool IsVolatile
        {
            get { return this.isVolatile; }
            private set { this.isVolatile = value; }
        }

        /// <summary>
        /// Gets the block alignment.
        /// </summary>
        public AddressAlignment Alignment
        {
            get { return this.alignment; }
            private set { this.alignment = value; }
        }

        IExpression ICopyBufferExpression.Source => this.Source;

        IExpression ICopyBufferExpression.Destination => this.Destination;

        IExpression ICopyBufferExpression.Length => this.Length;

        /// <summary>
        /// Gets the node type of this <see cref="Expression"/>.
        /// </summary>
        /// <returns>One of the node types defined in the <see cref="SyntaxElementKind"/> enumeration.</returns>
        public override SyntaxElementKind SyntaxElementKind => SyntaxElementKind.CopyBufferExpression;

        /// <summary>
        /// Gets the static type of the expression that this <see cref="Expression"/>  represents.
        /// </summary>
        /// <returns>The type signature that represents the static type of the expression.</returns>
        public override ITypeSignature ReturnType => this.returnType;
    }
}
