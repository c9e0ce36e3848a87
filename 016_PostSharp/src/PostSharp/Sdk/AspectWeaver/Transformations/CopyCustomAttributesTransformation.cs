/*
 * Copies template custom attributes onto a target element as a structural transformation. The
 * constructor turns the annotation values into CopyCustomAttributesInfo entries once. Implement
 * hands that stored list to CopyCustomAttributesHelper for the element being woven. The
 * transformation declares the "CustomAttributeIntroduction" effect, and it commutes with every
 * transformation that lacks that effect.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal sealed class CopyCustomAttributesTransformation : StructuralTransformation
    {
        private readonly IList<CopyCustomAttributesInfo> customAttributes;

        internal CopyCustomAttributesTransformation( AspectWeaver aspectWeaver, IAnnotationValue[] copyAttributes, MetadataDeclaration targetElement )
            : base( aspectWeaver )
        {
            this.customAttributes = CopyCustomAttributesHelper.GetCustomAttributesInfos( copyAttributes, targetElement );
            this.Effects.Add("CustomAttributeIntroduction");
            // The Not condition limits commuting to transformations without the
            // CustomAttributeIntroduction effect. Others that introduce custom attributes are not
            // covered by this dependency.
            this.Dependencies.Add(new AspectDependency(AspectDependencyAction.Commute, new NotDependencyCondition( new AspectEffectDependencyCondition("CustomAttributeIntroduction"))));
        }

        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance)
        {
            return new CopyCustomAttributesTransformationInstance(this, aspectWeaverInstance);
        }

        /// <summary>
        /// For templates Foo and Bar the name is "Copy custom attributes Foo, Bar"; for Foo alone
        /// it is "Copy custom attribute Foo".
        /// </summary>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            StringBuilder builder = new StringBuilder("Copy custom attribute");
            if (customAttributes.Count > 1) builder.Append( 's' );
            builder.Append(' ');
            for (int i = 0; i < customAttributes.Count; i++)
            {
                if (i > 0) builder.Append(", ");
                // The cast assumes each template constructor's declaring type is an INamedType.
                builder.Append(((INamedType)customAttributes[i].TemplateCustomAttribute.Constructor.DeclaringType).Name);
            }
            return builder.ToString();
        }

        private class CopyCustomAttributesTransformationInstance : StructuralTransformationInstance
        {
            private readonly CopyCustomAttributesTransformation parent;

            public CopyCustomAttributesTransformationInstance(CopyCustomAttributesTransformation parent, AspectWeaverInstance aspectWeaverInstance)
                :base(parent, aspectWeaverInstance)
            {
                this.parent = parent;
            }

            public override void Implement(TransformationContext context)
            {
                // The list prepared in the parent's constructor is copied onto this instance's
                // target element.
                CopyCustomAttributesHelper.CopyCustomAttributes(this.parent.customAttributes, context.TargetElement);
            }
        }
    }
}
