/*
 * Defines a structural weaving transformation that copies selected custom attributes onto a
 * declaration. The list of attributes is computed once, when the transformation is constructed,
 * from the attributes present on the given element. Each instance created for a join point then
 * hands that same list to CopyCustomAttributesHelper, applying it to the element in the
 * transformation context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Advertises the CustomAttributeIntroduction effect and declares that it commutes with any
    /// aspect lacking that effect, so its order relative to those aspects does not matter.
    /// </summary>
    sealed class CopyCustomAttributesTransformation : StructuralTransformation
    {
        private readonly IList<CopyCustomAttributesInfo> customAttributes;


        internal CopyCustomAttributesTransformation(
            AspectWeaver aspectWeaver,
            IAnnotationValue[] copyAttributes,
            MetadataDeclaration targetElement )
            : base( aspectWeaver )
        {


            // The attributes are resolved here from targetElement. Implement later applies them to
            // whatever element its context targets.
            this.customAttributes = CopyCustomAttributesHelper.GetCustomAttributesInfos( copyAttributes, targetElement );

            this.Effects.Add( "CustomAttributeIntroduction" );
            this.Dependencies.Add( new AspectDependency( PostSharp.Aspects.Dependencies.AspectDependencyAction.Commute, new NotDependencyCondition( new AspectEffectDependencyCondition( "CustomAttributeIntroduction" ) ) ) );
        }

        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
        {
            return new CopyCustomAttributesTransformationInstance( this, aspectWeaverInstance, symJoinPointAttributes );
        }

        /// <summary>
        /// Example: with templates of types A and B this returns "Copies custom attributes A, B".
        /// With a single template it returns "Copies custom attribute A".
        /// </summary>
        public override string GetDisplayName( MethodSemantics semantic )
        {
            StringBuilder builder = new StringBuilder( "Copies custom attribute" );
            if ( this.customAttributes.Count > 1 )
                builder.Append( 's' );
            builder.Append( ' ' );

            for ( int i = 0; i < this.customAttributes.Count; i++ )
            {
                if ( i > 0 )
                    builder.Append( ", " );
                builder.Append( this.customAttributes[i].TemplateCustomAttribute.Constructor.DeclaringType.Name );
            }


            return builder.ToString();
        }

        private class CopyCustomAttributesTransformationInstance : StructuralTransformationInstance
        {
            private readonly CopyCustomAttributesTransformation parent;

            public CopyCustomAttributesTransformationInstance(
                CopyCustomAttributesTransformation parent,
                AspectWeaverInstance aspectWeaverInstance,
                SymJoinPointAttributes symJoinPointAttributes )
                : base( parent, aspectWeaverInstance, symJoinPointAttributes )
            {
                this.parent = parent;
            }


            /// <summary>
            /// Every instance shares the parent's precomputed list, so all join points receive the
            /// same attributes and override actions.
            /// </summary>
            public override void Implement( TransformationContext context )
            {
                CopyCustomAttributesHelper.CopyCustomAttributes( this.parent.customAttributes, context.TargetElement );
            }
        }
    }
}
