/*
 * Weaves the method-level logging aspects. Initialize runs once per weaver: it gets the logging
 * profile service and builds one logging transformation and one state-machine marker
 * transformation. Every aspect instance reaches these through its parent field, so Initialize must
 * have run before any instance provides transformations. For each target method with a body, the
 * instance resolves the aspect's profile and adds the logging transformation. When the method is a
 * state machine that diagnostics should advise, it also adds the marker, built on that logging
 * transformation instance.
 */
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.AspectWeavers;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Patterns.Diagnostics.Weaver.Logging
{
    /// <summary>
    /// The weaver of the method-level logging aspects (<see cref="ILogAspect"/>: <c>[Log]</c>, <c>[LogException]</c>),
    /// written from its transformation and the location weaver beside it: each method with a body gets the method logging
    /// transformation with the profile that the aspect names (through the profile service) and the method's state machine.
    /// The aspects have no instance at run time.
    /// </summary>
    internal sealed class MethodLoggingAspectWeaver : MethodLevelAspectWeaver
    {
        /// <summary>
        /// Set by Initialize and shared by every instance of this weaver, which reads them through
        /// its parent.
        /// </summary>
        private ILoggingProfileService loggingProfileService;
        private MethodLoggingAspectTransformation transformation;
        private StateMachineMarkerTransformation stateMachineMarkerTransformation;

        /// <summary>
        /// The aspects can target ordinary methods and both instance and static constructors.
        /// </summary>
        public MethodLoggingAspectWeaver()
            : base( new AspectConfigurationAttribute(), MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor )
        {
        }

        protected override void Initialize()
        {
            base.Initialize();

            this.loggingProfileService = this.AspectInfrastructureTask.Project.GetService<ILoggingProfileService>( true );

            this.RequiresRuntimeInstance = false;
            // The woven code gets no run-time reflection object of the target either, so none is
            // emitted for it.
            this.RequiresRuntimeReflectionObject = false;

            // One transformation object serves every target; each method gets its own instance of
            // it in ProvideAspectTransformations.
            this.transformation = new MethodLoggingAspectTransformation( this, this.CompilerAdapterService );

            this.ApplyWaivedEffects( this.transformation );

            this.stateMachineMarkerTransformation = new StateMachineMarkerTransformation( this );
        }

        protected override AspectWeaverInstance CreateAspectWeaverInstance( AspectInstanceInfo aspectInstanceInfo )
        {
            return new MethodLoggingAspectWeaverInstance( this, aspectInstanceInfo );
        }

        protected override bool HasLinesOfCodeAvoided()
        {
            return true;
        }

        private sealed class MethodLoggingAspectWeaverInstance : MethodLevelAspectWeaverInstance
        {
            private readonly MethodLoggingAspectWeaver parent;

            public MethodLoggingAspectWeaverInstance( MethodLoggingAspectWeaver aspectWeaver, AspectInstanceInfo aspectInstanceInfo )
                : base( aspectWeaver, aspectInstanceInfo )
            {
                this.parent = aspectWeaver;
            }

            public override void ProvideAspectTransformations( AspectWeaverTransformationAdder adder )
            {
                MethodDefDeclaration method = (MethodDefDeclaration) this.TargetElement;

                // A method that cannot have a body, such as an abstract one, gets no
                // transformation, because the logging transformation works on the method body.
                if ( !method.MayHaveBody )
                {
                    return;
                }

                // The profile name comes from the aspect, cast to ILogAspect, and is resolved
                // against the profiles known to the service for this aspect instance.
                LoggingProfileInfo profile = this.parent.loggingProfileService.GetLoggingProfile( this.SymAspectInstance, ( (ILogAspect) this.Aspect ).ProfileName );

                if ( profile == null )
                {
                    // Aspect disabled.
                    return;
                }

                // Computed once and given to the logging transformation instance, and, through it,
                // to the marker.
                StateMachineInfo stateMachineInfo = this.parent.CompilerAdapterService.GetStateMachineInfo( method );

                AspectWeaverTransformationInstance transformationInstance = this.parent.transformation.CreateInstance( this, method, stateMachineInfo, profile );

                if ( stateMachineInfo.IsSemanticallyAdvisedByDiagnostics() )
                {
                    // The marker is built from the logging transformation instance, cast to a
                    // method-body transformation instance, and is added for the same method just
                    // before it.
                    adder.Add( method, this.parent.stateMachineMarkerTransformation.CreateInstance( this, (IMethodBodyTransformationInstance) transformationInstance ) );
                }

                adder.Add( method, transformationInstance );
            }

            protected override bool ValidateTargetTypeSignature( ITypeSignature typeSignature )
            {
                // Values of ref structs are logged through their text.
                if ( this.AspectWeaver.CompilerAdapterService.IsByRefLikeType( typeSignature ) )
                    return true;

                return base.ValidateTargetTypeSignature( typeSignature );
            }
        }
    }
}
