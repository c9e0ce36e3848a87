/*
 * Represents allocating an array from a length expression and an element type. The method body is
 * taken from the length expression. The array type is built once from the element type and reused
 * by ReturnType. The INewArrayExpression view resolves the element type to a System.Type, and the
 * node always reports that it can be reordered.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.AspectWeaver;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class NewArrayExpression : Expression, INewArrayExpression
    {
        private readonly ITypeSignature arrayType;

        /// <summary>
        /// The size parameter is stored as Length, and its ParentMethodBody is read in the base
        /// call, so size must not be null.
        /// </summary>
        internal NewArrayExpression( Expression size, ITypeSignature elementType)
            : base(size.ParentMethodBody)
        {
            this.Length = size;
            this.ElementType = elementType;
            // Built once here, so ReturnType hands out the same ArrayTypeSignature instance each
            // time instead of a new one.
            this.arrayType = new ArrayTypeSignature(elementType);
        }

        public Expression Length { get; private set; }

        public ITypeSignature ElementType { get; private set; }

        #region INewArrayExpression Members

        IExpression INewArrayExpression.Length
        {
            get { return Length; }
        }

        Type INewArrayExpression.ElementType
        {
            // Resolves the element type through the parent body's generic type and method
            // arguments, so an element type given as a generic parameter maps to its concrete
            // argument.
            get { return ElementType.GetSystemType(ParentMethodBody.GenericTypeArguments, ParentMethodBody.GenericMethodArguments, BindingOptions.Default); }
        }

        #endregion

        #region IMethodBodyElement Members

        public override MethodBodyElementKind MethodBodyElementKind
        {
            get { return MethodBodyElementKind.NewArrayExpression; }
        }
        #endregion

        public override Sdk.CodeModel.ITypeSignature ReturnType
        {
            get
            {
                return this.arrayType;
            }
        }

        public override bool CanReorder
        {
            get
            {
                // Returns true unconditionally, so the allocation node may be moved among
                // neighbouring expressions.
                return true;
            }
        }
    }
}
