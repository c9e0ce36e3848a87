/*
 * Wraps a metadata declaration as an expression. The code that constructs it chooses the element
 * kind and result type, so one class serves several element kinds. The reflection-facing view
 * resolves the declaration through the parent method body's generic arguments.
 */
using System.Reflection;
using PostSharp.Collections;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.AspectWeaver;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed class MetadataExpression : Expression, IMetadataExpression
    {
        /// <summary>
        /// Kept per instance because MethodBodyElementKind returns it instead of a fixed kind.
        /// </summary>
        private readonly MethodBodyElementKind syntaxElementKind;
        private readonly ITypeSignature type;

        internal MetadataExpression(SyntaxMethodBody methodBody, MetadataDeclaration declaration, MethodBodyElementKind syntaxElementKind, ITypeSignature type)
            : base(methodBody)
        {
            this.Declaration = declaration;
            this.syntaxElementKind = syntaxElementKind;
            this.type = type;
        }

        public MetadataDeclaration Declaration { get; private set; }


        #region IMetadataExpression Members

        MemberInfo IMetadataExpression.Declaration
        {
            // The explicit cast throws InvalidCastException if the resolved object is not a
            // MemberInfo.
            get { return (MemberInfo)this.Declaration.GetReflectionObjectImpl(ParentMethodBody.GenericTypeArguments, ParentMethodBody.GenericMethodArguments, BindingOptions.Default); }
        }

        #endregion

        #region IMethodBodyElement Members

        public override MethodBodyElementKind MethodBodyElementKind
        {
            get
            {
                return this.syntaxElementKind;
            }
        }

        #endregion

        public override ITypeSignature ReturnType
        {
            get { return this.type; }
        }

        public override bool CanReorder
        {
            get
            {
                // Unconditionally reorderable, unlike field expressions, which depend on
                // volatility and their instance.
                return true;
            }
        }
    }
}
