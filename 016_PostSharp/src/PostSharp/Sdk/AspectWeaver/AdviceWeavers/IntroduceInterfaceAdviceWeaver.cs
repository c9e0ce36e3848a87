/*
 * Introduces into target types the interfaces that an aspect's advice annotations declare. The
 * weaver puts every such advice under one grouping key, so a single group collects them all. On
 * initialization the group creates one transformation and, when the aspect type is not a generic
 * definition, reads the annotations once into an array of interface specifications. For each
 * aspect instance, the group checks that the target has a parent type and that the aspect's
 * runtime instance field is not static, recomputes specifications if needed, and registers a
 * transformation instance on that type.
 */
#region using

using System;
using System.Collections.Generic;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    internal class IntroduceInterfaceAdviceWeaver : GroupingAdviceWeaver
    {
        /// <summary>
        /// The key does not depend on the annotation, so all advices handled by this weaver land in
        /// the same group.
        /// </summary>
        protected override AdviceGroupingKey GetGroupingKey( IAnnotationInstance adviseAnnotation )
        {
            return new AdviceGroupingKey( "IntroduceInterfaceAdviceWeaver", true );
        }

        protected override AdviceGroup CreateAdviceGroup()
        {
            return new IntroduceInterfaceAdviceGroup( this );
        }

        private class IntroduceInterfaceAdviceGroup : AdviceGroup
        {
            /// <summary>
            /// Created once in Initialize and shared by every transformation instance this group
            /// provides.
            /// </summary>
            private IntroduceInterfaceTransformation transformation;
            /// <summary>
            /// Null after Initialize when the aspect type is a generic definition; in that case it
            /// is rebuilt for each instance in ProvideTransformations.
            /// </summary>
            private IntroduceInterfaceSpecification[] interfaceSpecifications;

            public IntroduceInterfaceAdviceGroup( IntroduceInterfaceAdviceWeaver parent )
                : base( parent )
            {
            }

            protected override void Initialize()
            {
                base.Initialize();

                this.transformation = new IntroduceInterfaceTransformation( this.AdviceWeaver.AspectWeaver );
                this.PrepareTransformation( this.transformation );

                AspectWeaver aspectWeaver = this.AdviceWeaver.AspectWeaver;
                // Specifications need a concrete aspect type, so a generic definition defers the
                // work until each instance's own aspect type is known.
                if ( !aspectWeaver.AspectType.IsGenericDefinition )
                    GetInterfaceSpecifications( aspectWeaver.AspectType.Translate( aspectWeaver.AspectInfrastructureTask.Project.Module ) );
            }

            /// <summary>
            /// Reads each annotation's first constructor argument as the interface, plus its
            /// IsProtected, OverrideAction and AncestorOverrideAction named arguments. Interfaces
            /// the aspect does not implement raise LA0068 and are dropped, so the array can be
            /// shorter than Annotations.
            /// </summary>
            private void GetInterfaceSpecifications( ITypeSignature aspectType )
            {
                List<IntroduceInterfaceSpecification> data = new List<IntroduceInterfaceSpecification>( this.Annotations.Count );

                foreach ( IAnnotationInstance annotation in Annotations )
                {
                    IAnnotationValue value = annotation.Value;
                    ITypeSignature type = (IType) value.ConstructorArguments[0].Value.Value;
                    bool isProtected = value.NamedArguments.GetRuntimeValue<bool>( "IsProtected" );
                    InterfaceOverrideAction action = value.NamedArguments.GetRuntimeValue<InterfaceOverrideAction>( "OverrideAction" );
                    InterfaceOverrideAction ancestorAction = value.NamedArguments.GetRuntimeValue<InterfaceOverrideAction>( "AncestorOverrideAction" );

                    // A generic definition such as IFoo<> is compared with every interface the
                    // aspect implements. Each closed form with that definition is added, so an
                    // aspect implementing IFoo<int> and IFoo<string> yields two specifications.
                    if ( type.IsGenericDefinition )
                    {
                        ICollection<ITypeSignature> allInterfaces = InterfaceHelper.GetAllImplementedInterfaces( aspectType );

                        bool isMatch = false;

                        foreach ( ITypeSignature childTemplateInterface in allInterfaces )
                        {
                            if ( childTemplateInterface.GetTypeDefinition().Equals( type ) )
                            {
                                data.Add( new IntroduceInterfaceSpecification( childTemplateInterface, isProtected, action, ancestorAction, false ) );
                                isMatch = true;
                            }
                        }

                        // LA0068 is raised only when no implemented interface matched the
                        // definition at all.
                        if ( !isMatch )
                            AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0068", aspectType, type );
                        
                    }
                    else
                    {
                        // A closed interface is added unchanged, but only if the aspect type is
                        // assignable to it.
                        if ( !aspectType.IsAssignableTo( type ) )
                            AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0068", aspectType, type );
                        else
                            data.Add( new IntroduceInterfaceSpecification( type, isProtected, action, ancestorAction, false ) );
                    }
                }

                this.interfaceSpecifications = data.ToArray();
            }

            /// <summary>
            /// Notifies the <see cref="AdviceGroup"/> that it should make its transformation instances available
            /// to the <see cref="AspectWeaver"/>.
            /// </summary>
            /// <param name="aspectWeaverInstance">The <see cref="AspectWeaverInstance"/> for which
            /// transformation instances should be provided.</param>
            /// <param name="adder">A <see cref="AspectWeaverTransformationAdder"/> that should be used
            /// to declare transformation instances.</param>
            public override void ProvideTransformations( AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder )
            {
                // Interfaces are added to the target's parent type. A target with no parent type
                // gets LA0088 and no transformation.
                IType targetType = aspectWeaverInstance.TargetElement.ParentType;
                if ( targetType == null )
                {
                    AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0088", "IntroduceInterface", aspectWeaverInstance.TargetElement.GetTokenType(), aspectWeaverInstance.TargetElement );
                    return;
                }

                FieldDefDeclaration field = aspectWeaverInstance.AspectRuntimeInstanceField;
                // A static runtime instance field is rejected with LA0069, and nothing is added
                // for this instance.
                if (field.IsStatic )
                {
                    AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0069", aspectWeaverInstance.TargetElement, aspectWeaverInstance.AspectWeaver.AspectType);
                    return;
                }

                // Fill-in for generic aspects, computed from each instance's own aspect type.
                if ( null == this.interfaceSpecifications || aspectWeaverInstance.AspectWeaver.AspectType.IsGenericDefinition )
                    GetInterfaceSpecifications( aspectWeaverInstance.AspectType );

                // The field's canonical generic instance is passed along with the specifications
                // computed for this instance.
                AspectWeaverTransformationInstance instance = this.transformation.CreateInstance( aspectWeaverInstance, this.interfaceSpecifications,
                    field.InstanceFieldCanonicalGenericInstance );

                // The instance is registered on the parent type, with DeclaringType as its
                // dependency target.
                adder.Add( (MetadataDeclaration) targetType, instance, AspectDependencyTarget.DeclaringType );
            }
        }
    }
}
