/*
 * Base for expression nodes in the syntax tree. Each node records the method body it belongs to
 * and, once attached, its single parent element. Subclasses supply the kind and the return type,
 * while reordering and addressability default to false. ToString renders the node through
 * MethodBodyFormatter. Clone copies only reorderable nodes and detaches the copy from its parent
 * so it can be attached again.
 */
#region

using System;
using System.CodeDom.Compiler;
using System.IO;
using PostSharp.Reflection.MethodBody;

#endregion

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public abstract class Expression : IExpression, IMethodBodyElement, IMethodBodyElementInternal
    {
        private readonly SyntaxMethodBody methodBody;
        private IMethodBodyElement parentElement;
        public abstract MethodBodyElementKind MethodBodyElementKind { get; }
        public abstract ITypeSignature ReturnType { get; }
        public virtual bool CanReorder => false;
        public virtual bool IsAddressable => false;

        internal Expression(SyntaxMethodBody methodBody)
        {
            this.methodBody = methodBody;
        }

        internal Expression(SyntaxMethodBody methodBody, int? offsetBefore, int? offsetAfter)
        {
            this.methodBody = methodBody;
        }

        internal SyntaxMethodBody ParentMethodBody => this.methodBody;

        public IMethodBodyElement ParentElement => this.parentElement;

        IMethodBody IMethodBodyElement.ParentMethodBody => this.methodBody;

        /// <summary>
        /// Converts the signature to a runtime Type using the method body's generic type and method
        /// arguments, so generic parameters resolve in their context.
        /// </summary>
        Type IExpression.ReturnType => this.ReturnType.GetSystemType(this.methodBody.GenericTypeArguments, this.methodBody.GenericMethodArguments);

        public override string ToString()
        {
            StringWriter stringWriter = new StringWriter();
            IndentedTextWriter textWriter = new IndentedTextWriter(stringWriter);
            MethodBodyFormatter formatter = new MethodBodyFormatter(textWriter);
            formatter.VisitSyntaxElement(this);
            return stringWriter.ToString();
        }

        /// <summary>
        /// A parent can be set only once; a second non-null assignment throws, so a node cannot sit
        /// in two places in the tree. Passing null leaves the node unparented, so a later call
        /// still succeeds.
        /// </summary>
        void IMethodBodyElementInternal.SetParent(IMethodBodyElement parent)
        {
            if (this.parentElement != null)
            {
                throw new InvalidOperationException();
            }

            this.parentElement = parent;
        }

        /// <summary>
        /// Nodes that cannot be reordered throw. MemberwiseClone makes a shallow copy, so child
        /// expressions stay shared with the original. The parent is reset to null so the copy can
        /// receive its own parent through SetParent.
        /// </summary>
        internal virtual Expression Clone()
        {
            if (!this.CanReorder)
            {
                throw new InvalidOperationException();
            }

            Expression clone = (Expression) this.MemberwiseClone();
            clone.parentElement = null;
            return clone;
        }
    }
}
