/*
 * Turns each location-validation aspect on a field, property setter, parameter or return value
 * into one validation transformation. Initialize builds the shared helper, the transformation and
 * the method resolver, then scans the aspect class and its base classes for every method shaped
 * like ValidateValue. The weaver hands itself to the resolver, which can read that list through
 * the enumerator interface. For each aspect instance, ProvideAspectTransformations derives the
 * value type, generic map and transformed element from the target kind. It then asks the resolver
 * for the matching method and adds a transformation when one is found, or writes an error and adds
 * nothing.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Weaver of the <see cref="ILocationValidationAspect"/> aspects: a field, property (its setter), parameter or return
    /// value gets a validation, which calls the <c>ValidateValue</c> method of the aspect that matches the type of the
    /// location (<see cref="ILocationValidationAspect{T}"/>) and throws the exception it returns.
    /// </summary>
    internal sealed class LocationValidationAspectWeaver : LocationLevelAspectWeaver, ILocationValidationMethodEnumerator
    {
        /// <summary>
        /// Default settings shared by every weaver of this type, passed to the base constructor
        /// together with the four location kinds it accepts.
        /// </summary>
        private static readonly AspectConfigurationAttribute defaultConfiguration = new AspectConfigurationAttribute();

        private LocationValidationTransformation transformation;
        private LocationValidationMethodResolver methodResolver;
        private SemanticAdvisingHelper semanticAdvisingHelper;
        /// <summary>
        /// Filled by Initialize with the derived class first, then each base class in turn; every
        /// entry is bound to the aspect type's generic context and has priority int.MaxValue.
        /// </summary>
        private readonly List<(GenericMethodReference Method, int Priority)> validateMethods = new List<(GenericMethodReference, int)>();

        public LocationValidationAspectWeaver()
            : base( defaultConfiguration, MulticastTargets.Field | MulticastTargets.Property | MulticastTargets.Parameter | MulticastTargets.ReturnValue )
        {
        }

        protected override void Initialize()
        {
            base.Initialize();

            ModuleDeclaration module = this.Module;
            // Taken from the module cache, so the weavers of one module share one helper; the
            // factory runs only when none is cached.
            this.semanticAdvisingHelper = module.Cache.GetItem( () => new SemanticAdvisingHelper( module ) );
            this.transformation = new LocationValidationTransformation( this );
            this.ApplyWaivedEffects( this.transformation );
            this.methodResolver = new LocationValidationMethodResolver( this );

            // The ValidateValue methods of the aspect class and of its ancestors: Exception ValidateValue(T value, string
            // locationName, LocationKind locationKind, LocationValidationContext context).
            ITypeSignature exceptionType = module.FindType( typeof(Exception), BindingOptions.Default );
            ITypeSignature stringType = module.FindType( typeof(string), BindingOptions.Default );
            ITypeSignature locationKindType = module.FindType( typeof(LocationKind), BindingOptions.Default );
            ITypeSignature contextType = module.FindType( typeof(LocationValidationContext), BindingOptions.Default );
            GenericMap genericMap = this.AspectType.GetGenericContext( GenericContextOptions.None );

            // Stops when there is no base type or the base type resolves to no definition.
            for ( TypeDefDeclaration type = this.AspectType; type != null; type = type.BaseType?.GetTypeDefinition() )
            {
                foreach ( MethodDefDeclaration method in type.Methods )
                {
                    // The first parameter type is not checked, so an overload for each different T
                    // is collected. The name test also accepts explicit interface implementations,
                    // whose names end in .ValidateValue, and the other types are compared after
                    // translation into this module.
                    if ( method.Parameters.Count == 4 && !method.IsStatic &&
                         (method.Name == "ValidateValue" || method.Name.EndsWith( ".ValidateValue", StringComparison.Ordinal )) &&
                         method.ReturnParameter.ParameterType.TranslateType( module ).Equals( exceptionType ) &&
                         method.Parameters[1].ParameterType.TranslateType( module ).Equals( stringType ) &&
                         method.Parameters[2].ParameterType.TranslateType( module ).Equals( locationKindType ) &&
                         method.Parameters[3].ParameterType.TranslateType( module ).Equals( contextType ) )
                    {
                        this.validateMethods.Add( (new GenericMethodReference( method, genericMap ), int.MaxValue) );
                    }
                }

                // Composes the base class's generic arguments with the current map before moving
                // up, so the base's methods are bound to the aspect's own arguments: for Aspect :
                // Base<string>, the next pass maps Base's T to string.
                if ( type.BaseType?.GetNakedType( TypeNakingOptions.None ) is GenericTypeInstanceTypeSignature genericBase )
                {
                    genericMap = genericBase.GetGenericContext( GenericContextOptions.None ).Translate( module ).Apply( genericMap );
                }
            }
        }

        IEnumerable<(GenericMethodReference Method, int Priority)> ILocationValidationMethodEnumerator.GetValidateMethods() => this.validateMethods;

        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
            => new LocationValidationAspectWeaverInstance( this, aspectInstanceInfo );

        /// <summary>
        /// One per aspect instance; the parent link reaches the helper, resolver and transformation
        /// that Initialize built.
        /// </summary>
        private sealed class LocationValidationAspectWeaverInstance : LocationLevelAspectWeaverInstance
        {
            private readonly LocationValidationAspectWeaver parent;

            public LocationValidationAspectWeaverInstance( LocationValidationAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
                : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;
            }

            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                MetadataDeclaration target = this.TargetElement;
                ITypeSignature valueType;
                GenericMap genericMap;
                bool applyToStateMachine = false;
                IMetadataDeclaration transformedElement;

                switch ( target )
                {
                    case ParameterDeclaration parameter:
                        // An abstract method has no body to receive the check, so error LA0126 is
                        // written and nothing is added.
                        if ( parameter.DeclaringMethod.IsAbstract )
                        {
                            AspectWeaverMessageSource.Instance.Write( target, SeverityType.Error, "LA0126", this.AspectWeaver.GetAspectDisplayName(), parameter.DeclaringMethod );
                            return;
                        }

                        StateMachineInfo stateMachineInfo = this.AspectWeaver.CompilerAdapterService.GetStateMachineInfo( parameter.DeclaringMethod );
                        applyToStateMachine = this.parent.semanticAdvisingHelper.ShouldApplyToStateMachine(
                            parameter.DeclaringMethod, SemanticallyAdvisedMethodKinds.Argument, stateMachineInfo );

                        // When the check belongs in the state machine, a return-value location is
                        // checked against the async result type instead of the declared type, and
                        // the method's generic map is composed with the map into MoveNext's
                        // generic parameters.
                        if ( applyToStateMachine )
                        {
                            valueType = this.AspectWeaver.CompilerAdapterService.GetParameterKind( parameter ).IsReturn()
                                ? stateMachineInfo.AsyncResultType
                                : parameter.ParameterType;
                            genericMap = parameter.DeclaringMethod.GetGenericContext().Apply( stateMachineInfo.PublicToMoveNextGenericMap );
                        }
                        else
                        {
                            valueType = parameter.ParameterType;
                            genericMap = parameter.DeclaringMethod.GetGenericContext();
                        }

                        // By-ref types are stripped to the referenced type so the method is
                        // matched on it, for example ref int is matched as int.
                        if ( valueType.IsByRef() )
                        {
                            valueType = valueType.GetNakedType( TypeNakingOptions.IgnoreManagedPointers | TypeNakingOptions.ForMethodSignatureMatching );
                        }

                        transformedElement = parameter.DeclaringMethod;
                        break;

                    case PropertyDeclaration property:
                        // Without a setter there is nowhere to check the value, so error LA0136 is
                        // written.
                        if ( property.Setter == null )
                        {
                            AspectWeaverMessageSource.Instance.Write( target, SeverityType.Error, "LA0136", this.AspectWeaver.GetAspectDisplayName(), target );
                            return;
                        }

                        valueType = property.PropertyType;
                        genericMap = property.DeclaringType.GetGenericContext();
                        transformedElement = property.Setter;
                        break;

                    case FieldDefDeclaration field:
                        // Constants are never assigned at run time, so they are rejected with
                        // LA0127.
                        if ( field.IsConst )
                        {
                            AspectWeaverMessageSource.Instance.Write( target, SeverityType.Error, "LA0127", this.AspectWeaver.GetAspectDisplayName(), target );
                            return;
                        }

                        valueType = field.FieldType;
                        genericMap = field.DeclaringType.GetGenericContext();
                        transformedElement = field;
                        break;

                    default:
                        // Any other target kind is reported as LA0120.
                        AspectWeaverMessageSource.Instance.Write( target, SeverityType.Error, "LA0120", target, this.AspectWeaver.GetAspectDisplayName() );
                        return;
                }

                // The resolver gets the unmapped type plus the map; only afterwards is the type
                // mapped, and the mapped form goes to the error message and the transformation.
                IMethod validateMethod = this.parent.methodResolver.GetValidateMethod( valueType, this.AspectType, genericMap );
                valueType = valueType.MapGenericArguments( genericMap );

                if ( validateMethod == null )
                {
                    AspectWeaverMessageSource.Instance.Write( target, SeverityType.Error, "LA0121", target, valueType, this.AspectType );
                    return;
                }

                // The transformation is added on the method, setter or field chosen above, which
                // is not necessarily the target itself.
                adder.Add( transformedElement, this.parent.transformation.CreateInstance( this, target, valueType, validateMethod, applyToStateMachine,
                                                                                         this.GetWeavingSymbolAttributes() ) );
            }
        }
    }
}
