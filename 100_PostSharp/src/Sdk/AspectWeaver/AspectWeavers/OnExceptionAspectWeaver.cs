/*
 * Weaves OnExceptionAspect by reusing the method-boundary transformation with only its OnException
 * advice filled in. Initialize resolves IOnExceptionAspect.OnException and builds that advice.
 * Only when it is active does Initialize create the boundary transformation and a state-machine
 * marker transformation. Each weaver instance asks the semantic advising helper how to treat its
 * target, including not at all, and resolves the configured exception type. It then adds the
 * boundary transformation, preceded by the marker when an existing state machine is modified.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.SemanticAdvising;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Utilities;
using static PostSharp.Sdk.User.Metrics;
using PostSharp.Sdk.Extensibility.AssetIndex;

namespace PostSharp.Sdk.AspectWeaver.AspectWeavers
{
    /// <summary>
    /// Implements <see cref="OnExceptionAspect"/>.
    /// </summary>
    internal class OnExceptionAspectWeaver : MethodExecutionAspectWeaver
    {
        /// <summary>
        /// Default configuration passed to the MethodExecutionAspectWeaver base constructor; being
        /// static, it is shared by every weaver of this type.
        /// </summary>
        private static readonly OnExceptionAspectConfigurationAttribute defaultConfiguration = new OnExceptionAspectConfigurationAttribute();

        private Assets assets;
        /// <summary>
        /// Created alongside the boundary transformation and used only for targets whose existing
        /// state machine is modified.
        /// </summary>
        private StateMachineMarkerTransformation stateMachineMarkerTransformation;

        public OnExceptionAspectWeaver()
            : base( defaultConfiguration )
        { }


        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new OnExceptionAspectWeaverInstance( this, aspectInstanceInfo );
        }

        protected override void Initialize()
        {
            base.Initialize();
            this.RequiresRuntimeReflectionObject = false;

            ModuleDeclaration module = this.Module;
            this.assets = module.Cache.GetItem( () => new Assets( module ) );

            // Only OnException is set; the other boundary advices keep their default values.
            OnMethodBoundaryAdvices advices = default;
            this.SetAdvice( this.assets.OnExceptionMethod, 
                            false,
                            out advices.OnException );
            // When OnException is inactive, no transformation is created here and no metrics are
            // recorded.
            if ( !advices.OnException.IsActive )
            {
                return;
            }

            // The implicit lines-of-code base grows by the amount attributed to the OnException
            // method found for the aspect.
            this.LinesOfCodeAvoidedImplicitBase += this.GetImplicitLinesOfCodeAvoidedByAdvice( advices.OnException.Method.Method );

            this.transformation = new OnMethodBoundaryTransformation( this, ref advices );
            this.stateMachineMarkerTransformation = new StateMachineMarkerTransformation( this );
            this.ApplyWaivedEffects( this.transformation );

            if ( !this.ImplementationMetricsDisabled )
            {
                CompilerUsage.UsedFeatures.Set.AddIfAbsent( "OnExceptionAspect" );
            }
        }
            

        /// <summary>
        /// Holds OnException of IOnExceptionAspect as an IMethod reference, which is what the
        /// inherited SetAdvice receives here.
        /// </summary>
        private class Assets
        {
            public readonly IMethod OnExceptionMethod;

            public Assets( ModuleDeclaration module )
            {
                INamedType onExceptionType = (INamedType) module.Cache.GetType( typeof(IOnExceptionAspect) );

                this.OnExceptionMethod = module.FindMethod( onExceptionType, "OnException" );
            }
        }

        private class OnExceptionAspectWeaverInstance : MethodExecutionAspectWeaverInstance
        {
            private readonly OnExceptionAspectWeaver parent;

            public OnExceptionAspectWeaverInstance( OnExceptionAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo ) : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;
            }


            /// <summary>
            /// Adds nothing when no transformation exists, when the target cannot have a body, or
            /// when the helper returns DoNotTransform.
            /// </summary>
            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                if ( this.parent.transformation == null )
                {
                    return;
                }

                MethodDefDeclaration methodDef = (MethodDefDeclaration) this.TargetElement;
                if ( !methodDef.MayHaveBody )
                {
                    return;
                }

                // Combines the state-machine decision and info computed for this instance with the
                // target and its unsupported-target action into one transformation kind.
                StateMachineTransformationKindInternal transformationKind2 = this.parent.semanticAdvisingHelper.GetTransformationKind( this.applyToStateMachine,
                                                                                                                               this.stateMachineInfo,
                                                                                                                               methodDef,
                                                                                                                               this.GetUnsupportedTargetAction(),
                                                                                                                               true );
                if ( transformationKind2 == StateMachineTransformationKindInternal.DoNotTransform )
                {
                    return;
                }

                ITypeSignature exceptionType;
                // A TypeIdentity carrying a runtime Type is resolved with RequireGenericInstance.
                // One carrying only a name is resolved from TypeName with default binding.
                TypeIdentity exceptionTypeId = this.GetConfigurationObject<OnExceptionAspectConfiguration, TypeIdentity>( c => c.ExceptionType );
                if ( exceptionTypeId != null )
                {
                    if ( exceptionTypeId.Type != null )
                    {
                        exceptionType = this.parent.Module.FindType( exceptionTypeId.Type, BindingOptions.RequireGenericInstance );
                    }
                    else
                    {
                        exceptionType = this.parent.Module.FindType( exceptionTypeId.TypeName, BindingOptions.Default );
                    }
                }
                else
                {
                    // If no type has been specified, we catch System.Exception.
                    exceptionType = null;
                }

                // The chosen kind is converted with TransformToObsoleteKind before being handed to
                // the boundary transformation, together with the resolved exception type.
                var aspectWeaverTransformationInstance = this.parent.transformation.CreateInstance( this,
                                                                                                    exceptionType,
                                                                                                    transformationKind2.TransformToObsoleteKind(),
                                                                                                    this.GetWeavingSymbolAttributes(),
                                                                                                    (MethodDefDeclaration)this.TargetElement );

                // For a state machine modified in place, a marker wrapping this same
                // transformation instance is added just before it.
                if ( transformationKind2 == StateMachineTransformationKindInternal.ModifyExistingStateMachine )
                {
                    adder.Add( this.TargetElement, this.parent.stateMachineMarkerTransformation.CreateInstance( this, (IMethodBodyTransformationInstance) aspectWeaverTransformationInstance ) );
                }

                adder.Add( this.TargetElement, aspectWeaverTransformationInstance );
            }

            /// <summary>
            /// Unlike the interception weaver, the configured value, or Default when unset, is
            /// returned without clearing any flag.
            /// </summary>
            protected override SemanticallyAdvisedMethodKinds GetSemanticallyAdvisedMethods()
            {
                return this.GetConfigurationValue<OnExceptionAspectConfiguration, SemanticallyAdvisedMethodKinds>( c => c.SemanticallyAdvisedMethodKinds,
                                                                                                                    SemanticallyAdvisedMethodKinds.Default );
            }
        }
    }
}
