using System;
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Adds to the target element of a <c>CustomAttributeIntroductionAspect</c> the custom attribute that its
    /// <see cref="ObjectConstruction"/> describes. A target that already has a custom attribute of that type, which
    /// does not allow multiple instances, is reported (LA0073).
    /// </summary>
    internal sealed class IntroduceCustomAttributeTransformation : StructuralTransformation
    {
        public IntroduceCustomAttributeTransformation( AspectWeaver aspectWeaver )
            : base( aspectWeaver )
        {
            this.Effects.Add( "CustomAttributeIntroduction" );
            this.Dependencies.Add( new AspectDependency( PostSharp.Aspects.Dependencies.AspectDependencyAction.Commute,
                                                         new NotDependencyCondition( new AspectEffectDependencyCondition( "CustomAttributeIntroduction" ) ) ) );
        }

        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance, ObjectConstruction objectConstruction,
                                                                  SymJoinPointAttributes symJoinPointAttributes )
        {
            return new IntroduceCustomAttributeTransformationInstance( this, aspectWeaverInstance, objectConstruction, symJoinPointAttributes );
        }

        public override string GetDisplayName( MethodSemantics semantic ) => "Introduces a custom attribute";

        private sealed class IntroduceCustomAttributeTransformationInstance : StructuralTransformationInstance
        {
            private readonly ObjectConstruction objectConstruction;

            public IntroduceCustomAttributeTransformationInstance( IntroduceCustomAttributeTransformation parent, AspectWeaverInstance aspectWeaverInstance,
                                                                   ObjectConstruction objectConstruction, SymJoinPointAttributes symJoinPointAttributes )
                : base( parent, aspectWeaverInstance, symJoinPointAttributes )
            {
                this.objectConstruction = objectConstruction;
            }

            public override string GetDisplayName( MethodSemantics semantic ) => "Introduces custom attribute " + this.objectConstruction?.TypeName;

            public override void Implement( TransformationContext context )
            {
                MetadataDeclaration targetElement = context.TargetElement;
                AnnotationValue value = AnnotationValue.FromObjectConstruction( this.objectConstruction, targetElement.Module );
                if ( value == null )
                {
                    return;
                }

                IType attributeType = value.Constructor.DeclaringType;

                if ( !AllowsMultiple( attributeType.GetTypeDefinition() ) )
                {
                    IEnumerator<CustomAttributeDeclaration> existing = targetElement.CustomAttributes.GetByTypeEnumerator( attributeType );
                    if ( existing.MoveNext() )
                    {
                        AspectWeaverMessageSource.Instance.Write( targetElement, SeverityType.Error, "LA0073", attributeType, targetElement.GetTokenType(),
                                                                  targetElement );
                        return;
                    }
                }

                CustomAttributeDeclaration customAttribute = new CustomAttributeDeclaration( value.Constructor );
                customAttribute.ConstructorArguments.AddRange( value.ConstructorArguments );
                customAttribute.NamedArguments.AddRange( value.NamedArguments );
                targetElement.CustomAttributes.Add( customAttribute );

                this.AddSymJoinPoint( context );
            }

            /// <summary>
            /// Reads <c>AllowMultiple</c> of the <see cref="AttributeUsageAttribute"/> of the attribute type or of its
            /// nearest ancestor that has one (<b>false</b> where none has).
            /// </summary>
            private static bool AllowsMultiple( TypeDefDeclaration attributeType )
            {
                for ( TypeDefDeclaration type = attributeType; type != null; type = type.BaseType?.GetTypeDefinition() )
                {
                    foreach ( CustomAttributeDeclaration attribute in type.CustomAttributes )
                    {
                        if ( attribute.Constructor.DeclaringType.GetTypeDefinition().Name == "System.AttributeUsageAttribute" )
                        {
                            MemberValuePair allowMultiple = attribute.NamedArguments["AllowMultiple"];
                            return allowMultiple != null && (bool) allowMultiple.Value.GetRuntimeValue();
                        }
                    }
                }

                return false;
            }
        }
    }
}
