/*
 * All the interface-introduction advices of an aspect share one grouping key, so a single group
 * with a single transformation serves them. At Initialize the group builds that transformation
 * and, for a non-generic aspect type, resolves the interface specifications once. For a generic
 * aspect type it resolves them again for each aspect instance in ProvideTransformations,
 * overwriting the shared field. ProvideTransformations rejects targets without a parent type and
 * static runtime fields. Otherwise it adds one transformation instance on the declaring type.
 */
using System.Collections.Generic;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    /// <summary>
    /// Weaves <c>[IntroduceInterface]</c> and <see cref="IntroduceInterfaceAdviceInstance"/>: the declaring type of the
    /// aspect's target implements the interfaces, which the aspect instance (in its runtime field) implements on its
    /// behalf. All the introductions of an aspect form one group, with one transformation.
    /// </summary>
    internal sealed class IntroduceInterfaceAdviceWeaver : AdviceWeaver
    {
        /// <summary>
        /// The key is the same string for every advice, so every advice of this weaver falls into
        /// one group.
        /// </summary>
        protected override AdviceGroupingKey GetGroupingKey( AdviceInfo adviceInfo ) => new AdviceGroupingKey( "IntroduceInterfaceAdviceWeaver", true );

        protected override AdviceGroup CreateAdviceGroup() => new IntroduceInterfaceAdviceGroup( this );

        private sealed class IntroduceInterfaceAdviceGroup : AdviceGroup
        {
            private IntroduceInterfaceTransformation transformation;
            private IntroduceInterfaceSpecification[] interfaceSpecifications;

            public IntroduceInterfaceAdviceGroup( IntroduceInterfaceAdviceWeaver parent ) : base( parent )
            {
            }

            protected override void Initialize()
            {
                base.Initialize();

                AspectWeaver aspectWeaver = this.AdviceWeaver.AspectWeaver;
                this.transformation = new IntroduceInterfaceTransformation( aspectWeaver );
                this.PrepareTransformation( this.transformation );

                // The interfaces of a generic aspect are known only for an instance of it (in ProvideTransformations).
                if ( !aspectWeaver.AspectType.IsGenericDefinition )
                {
                    this.interfaceSpecifications = this.GetInterfaceSpecifications( aspectWeaver.AspectType );
                }
            }

            private IntroduceInterfaceSpecification[] GetInterfaceSpecifications( ITypeSignature aspectType )
            {
                ModuleDeclaration module = this.AdviceWeaver.AspectWeaver.Module;
                // The capacity assumes one entry per advice. A generic interface definition may
                // add several entries, and an advice that reports LA0068 adds none.
                List<IntroduceInterfaceSpecification> specifications = new List<IntroduceInterfaceSpecification>( this.Advices.Count );

                foreach ( AdviceInfo advice in this.Advices )
                {
                    ITypeSignature interfaceType;
                    InterfaceOverrideAction overrideAction;
                    InterfaceOverrideAction ancestorOverrideAction;

                    // The interface and override actions come either from a programmatic advice
                    // instance or from the custom attribute.
                    if ( advice.AdviceInstance is IntroduceInterfaceAdviceInstance adviceInstance )
                    {
                        interfaceType = module.FindType( adviceInstance.InterfaceType );
                        overrideAction = adviceInstance.OverrideAction;
                        ancestorOverrideAction = adviceInstance.AncestorOverrideAction;
                    }
                    else
                    {
                        IAnnotationValue value = advice.Annotation.Value;
                        // In the attribute form, the interface type is the first constructor
                        // argument.
                        interfaceType = (ITypeSignature) value.ConstructorArguments[0].Value.Value;
                        overrideAction = GetOverrideAction( value, "OverrideAction" );
                        ancestorOverrideAction = GetOverrideAction( value, "AncestorOverrideAction" );
                    }

                    // Example: if the advice names IEnumerable<> and the aspect implements
                    // IEnumerable<int> and IEnumerable<string>, this branch adds two
                    // specifications, both with the same override actions.
                    if ( interfaceType.IsGenericDefinition )
                    {
                        // A generic interface definition stands for every instance of it that the aspect implements.
                        bool isMatch = false;

                        foreach ( ITypeSignature implementedInterface in InterfaceHelper.GetAllImplementedInterfaces( aspectType ) )
                        {
                            // Comparing type definitions lets any generic instance of the named
                            // interface match.
                            if ( implementedInterface.GetTypeDefinition().Equals( interfaceType.GetTypeDefinition() ) )
                            {
                                specifications.Add( new IntroduceInterfaceSpecification( implementedInterface, overrideAction, ancestorOverrideAction ) );
                                isMatch = true;
                            }
                        }

                        // No implemented instance of the generic interface matched, so LA0068 is
                        // reported and the loop goes on with the next advice.
                        if ( !isMatch )
                        {
                            AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0068", aspectType, interfaceType );
                        }
                    }
                    else if ( !aspectType.IsAssignableTo( interfaceType ) )
                    {
                        // A closed or non-generic interface must be implemented by the aspect type
                        // itself, since the aspect instance implements it on the target's behalf.
                        AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0068", aspectType, interfaceType );
                    }
                    else
                    {
                        specifications.Add( new IntroduceInterfaceSpecification( interfaceType, overrideAction, ancestorOverrideAction ) );
                    }
                }

                return specifications.ToArray();
            }

            private static InterfaceOverrideAction GetOverrideAction( IAnnotationValue value, string name )
            {
                MemberValuePair argument = value.NamedArguments[name];
                // A missing named argument falls back to Default; otherwise the stored runtime
                // value is cast to the enum.
                return argument == null ? InterfaceOverrideAction.Default : (InterfaceOverrideAction) argument.Value.GetRuntimeValue();
            }

            public override void ProvideTransformations( AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder )
            {
                IType targetType = aspectWeaverInstance.TargetElement.ParentType;
                // With no parent type there is no type to receive the interfaces, so LA0088 is
                // reported and nothing is added for this aspect instance.
                if ( targetType == null )
                {
                    AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0088", "IntroduceInterface", aspectWeaverInstance.TargetElement.GetTokenType(),
                                                              aspectWeaverInstance.TargetElement );
                    return;
                }

                // The interfaces are implemented by the aspect instance of the object, so the aspect cannot be static.
                AspectRuntimeInstanceField field = aspectWeaverInstance.AspectRuntimeInstanceField;
                if ( field.IsStatic )
                {
                    AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0069", aspectWeaverInstance.TargetElement, aspectWeaverInstance.AspectType );
                    return;
                }

                // The specifications are null here only when Initialize skipped them for a generic
                // aspect type. A generic aspect type is always recomputed, because each aspect
                // instance may close it with different arguments.
                if ( this.interfaceSpecifications == null || this.AdviceWeaver.AspectWeaver.AspectType.IsGenericDefinition )
                {
                    this.interfaceSpecifications = this.GetInterfaceSpecifications( aspectWeaverInstance.AspectType );
                }

                // The transformation instance gets the specifications and the canonical generic
                // instance of the runtime field, the field whose aspect object implements the
                // interfaces.
                AspectWeaverTransformationInstance instance = this.transformation.CreateInstance( aspectWeaverInstance, this.interfaceSpecifications,
                                                                                                  field.InstanceFieldCanonicalGenericInstance,
                                                                                                  this.WeavingSymbolAttributes );

                // The instance is attached to the declaring type, with the declaring type as its
                // dependency target, so ordering against other aspects is resolved at type level.
                adder.Add( (MetadataDeclaration) targetType, instance, AspectDependencyTarget.DeclaringType );
            }
        }
    }
}
