using System;
using System.IO;
using System.CodeDom.Compiler;
using PostSharp.Reflection.Syntax;


namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Abstract base for all syntax elements that represent an expression, i.e. that are not just a statement
    /// </summary>
    public abstract class Expression : IExpression, IParentedElement
    {
        private readonly SyntaxMethodBody methodBody;

        private ISyntaxElement parent;

        /// <summary>
        /// Gets the <see cref="SyntaxElementKind"/> element, i.e. the specific type of the current
        /// element.
        /// </summary>
        public abstract SyntaxElementKind SyntaxElementKind { get; }

        /// <summary>
        /// Gets the type of the value returned by the the current expression.
        /// </summary>
        /// <value>A <see cref="ITypeSignature"/> object.</value>
        public abstract ITypeSignature ReturnType { get; }

        internal Expression( SyntaxMethodBody methodBody )
        {
            this.methodBody = methodBody;
        }

        /// <summary>
        /// Gets the method body to which the current expression belongs.
        /// </summary>
        /// <returns>
        /// A <see cref="SyntaxMethodBody"/> object.
        /// </returns>
        internal SyntaxMethodBody GetMethodBody()
        {
            return this.methodBody;
        }

        /// <summary>
        /// Gets the parent syntax element.
        /// </summary>
        public ISyntaxElement ParentElement
        {
            get { return this.parent; }
        }

        ISyntaxMethodBody ISyntaxElement.ParentMethodBody
        {
            get { return this.methodBody; }
        }

        #region IExpression Members

        Type IExpression.ReturnType
        {
            get { return this.ReturnType.GetSystemType(methodBody.GenericTypeArguments, methodBody.GenericMethodArguments); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can be reordered safely, i.e. evaluated
        /// after method calls.
        /// </summary>
        /// <value>
        /// <b>true</b> if the current instance can be reordered safely; otherwise, <b>false</b>.
        /// </value>
        public virtual bool CanReorder
        {
            get { return false; }
        }



        /// <summary>
        /// Gets a value indicating whether the current instance represent a value that can have its
        /// address taken.
        /// </summary>
        /// <value>
        /// <b>true</b> if the current instance is addressable; otherwise, <b>false</b>.
        /// </value>
        public virtual bool IsAddressable
        {
            get
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Gets a string representation, i.e. the disassembled code.
        /// </summary>
        /// <returns>
        /// A string representation of the current statement.
        /// </returns>
        public override string ToString()
        {
            StringWriter stringWriter = new StringWriter();

            IndentedTextWriter textWriter = new IndentedTextWriter(stringWriter);
            SyntaxTreeFormatter formatter = new SyntaxTreeFormatter( textWriter );
            formatter.VisitSyntaxElement( this );
            return stringWriter.ToString();
        }

        #region IParentedElement Members

        void IParentedElement.SetParent(ISyntaxElement parent)
        {
            if (this.parent != null)
                throw new InvalidOperationException();
            this.parent = parent;
        }

        #endregion

        /// <summary>
        /// Makes a reorderable version of the current expression by deasociating this instance
        /// from the actual instance tree.
        /// </summary>
        /// <returns>A detached version of the current instance.</returns>
        /// <seealso cref="CanReorder"/>
        internal virtual Expression CloneForReorder()
        {
            if (!this.CanReorder)
                throw new InvalidOperationException();

            Expression clone = (Expression)this.MemberwiseClone();
            clone.parent = null;
            return clone;
        }


    }

}
