/*
 * Represents one constraint on a generic parameter in the metadata model. It holds the constraint
 * type and takes its parent member and parent type from the owning generic parameter. Before
 * compilation the stored type is normalized through the module, and one GenericParamConstraint
 * table row is required. Cloning copies only the type, translated into the target module.
 */
using System;
using PostSharp.Collections;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Metadata;

namespace PostSharp.Sdk.CodeModel
{
    public sealed class GenericParameterConstraintDeclaration : MetadataDeclaration, ICloneableModuleElement
    {
        private ITypeSignatureInternal constraintType;

        public GenericParameterDeclaration DeclaringGenericParameter {
            // The cast throws when the parent is not a GenericParameterDeclaration.
            get { return (GenericParameterDeclaration)Parent; }
        }

        public override IMember ParentMember {
            get {
                return this.DeclaringGenericParameter.ParentMember;
            }
        }

        public override IType ParentType
        {
            get
            {
                return this.DeclaringGenericParameter.ParentType;
            }
        }

        public override TokenType GetTokenType()
        {
            return TokenType.GenericParamConstraint;
        }

        internal override object GetReflectionObjectImpl( System.Type[] genericTypeArguments, System.Type[] genericMethodArguments, BindingOptions options )
        {
            // No reflection object is produced for a constraint; callers get
            // NotSupportedException.
            throw new System.NotSupportedException();
        }

        public ITypeSignature ConstraintType
        {
            get { return this.constraintType; }
            // A signature that does not implement ITypeSignatureInternal throws
            // InvalidCastException here.
            set { this.constraintType = (ITypeSignatureInternal) value; }
        }

        internal override void OnAttaching(Element parent, string role, bool moving)
        {
            base.OnAttaching(parent, role, moving);
        } // OnAttaching

        internal void PreCompilationVisit(PreCompilationVisitor preCompilationVisitor)
        {
            this.constraintType = (ITypeSignatureInternal) this.Module.FixType( this.constraintType );
            preCompilationVisitor.RequireMetadataTable( MetadataTableOrdinal.GenericParamConstraint, 1 );
        }


        public ICloneableModuleElement Clone(ModuleDeclaration targetModule)
        {
            // Only the constraint type is copied, and the new object is created without a parent.
            return new GenericParameterConstraintDeclaration() { constraintType = (ITypeSignatureInternal) this.constraintType.TranslateType(targetModule) };
        }
    }
}
