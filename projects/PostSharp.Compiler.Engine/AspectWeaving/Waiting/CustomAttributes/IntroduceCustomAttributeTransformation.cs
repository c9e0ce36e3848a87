/*
 * Adds the custom attribute that an introduction aspect describes as an ObjectConstruction to the
 * element being transformed. The transformation declares one effect and commutes with every
 * transformation that lacks that effect, so its order against them is free. One instance is
 * created per introduced attribute. Implement converts the construction into an annotation value
 * in the target's module, records a symbol join point, and copies the constructor and named
 * arguments onto a new attribute.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Adds to the target declaration the custom attribute that a custom-attribute introduction aspect gives as an
    /// <see cref="ObjectConstruction"/> (written from 100's <c>CustomAttributeIntroductionAspectWeaver</c>; it declares
    /// the effect and dependency of 100's <c>CopyCustomAttributesTransformation</c>).
    /// </summary>
    internal sealed class IntroduceCustomAttributeTransformation : StructuralTransformation
    {
        public IntroduceCustomAttributeTransformation( AspectWeaver aspectWeaver )
            : base( aspectWeaver )
        {
            this.Effects.Add( "CustomAttributeIntroduction" );
            // The condition is negated: only transformations without the
            // CustomAttributeIntroduction effect are declared to commute with this one, so no
            // commuting is declared between two introductions.
            this.Dependencies.Add( new AspectDependency( PostSharp.Aspects.Dependencies.AspectDependencyAction.Commute,
                                                         new NotDependencyCondition( new AspectEffectDependencyCondition( "CustomAttributeIntroduction" ) ) ) );
        }

        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance, ObjectConstruction objectConstruction,
                                                                  SymJoinPointAttributes symJoinPointAttributes )
        {
            return new IntroduceCustomAttributeTransformationInstance( this, aspectWeaverInstance, objectConstruction, symJoinPointAttributes );
        }

        public override string GetDisplayName( MethodSemantics semantic )
        {
            // The same text is returned for every semantic.
            return "Introduces a custom attribute";
        }

        private sealed class IntroduceCustomAttributeTransformationInstance : StructuralTransformationInstance
        {
            private readonly ObjectConstruction objectConstruction;

            public IntroduceCustomAttributeTransformationInstance( IntroduceCustomAttributeTransformation parent, AspectWeaverInstance aspectWeaverInstance,
                                                                   ObjectConstruction objectConstruction, SymJoinPointAttributes symJoinPointAttributes )
                : base( parent, aspectWeaverInstance, symJoinPointAttributes )
            {
                this.objectConstruction = objectConstruction;
            }

            public override void Implement( TransformationContext context )
            {
                MetadataDeclaration targetElement = context.TargetElement;

                // A construction that matches no constructor or member of the attribute type was reported (PS0202, PS0121).
                AnnotationValue value = AnnotationValue.FromObjectConstruction( this.objectConstruction, targetElement.Module );
                // Returns without a join point or attribute when the construction could not be
                // converted.
                if ( value == null )
                    return;

                this.AddSymJoinPoint( context, "Introduces custom attribute " + this.objectConstruction.TypeName );

                // Arguments are appended in the annotation value's order, then the attribute joins
                // the target's existing attributes.
                CustomAttributeDeclaration attribute = new CustomAttributeDeclaration( value.Constructor );
                attribute.ConstructorArguments.AddRange( value.ConstructorArguments );
                attribute.NamedArguments.AddRange( value.NamedArguments );
                targetElement.CustomAttributes.Add( attribute );
            }
        }
    }
}
