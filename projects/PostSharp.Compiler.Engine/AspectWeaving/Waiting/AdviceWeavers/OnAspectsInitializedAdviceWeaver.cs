/*
 * Validates the methods marked as on-aspects-initialized advice and arranges for them to be called
 * during instance initialization of the declaring type of the aspect's target. A valid advice
 * method is public, returns void and takes one AspectInitializationReason. For each aspect
 * instance, the group registers a type-initialization client for the InstanceStage2 scope. The
 * client carries a role dependency, the instance's type-level dependencies and its priority, so
 * the manager can order it among other clients. When emitted, the client calls the advice method
 * with argument 1 of the generated method, on the aspect runtime instance unless the method is
 * static.
 */
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
    /// <summary>
    /// Weaves the <c>[OnAspectsInitializedAdvice]</c> methods (<c>void Method(AspectInitializationReason)</c>): they are
    /// called in the <c>InitializeAspects</c> method of the target type, with its reason, once all the aspects of the
    /// object are initialized (the second instance stage of the type initialization).
    /// </summary>
    internal sealed class OnAspectsInitializedAdviceWeaver : AdviceWeaver
    {
        /// <summary>
        /// Resolved once in Initialize, which must run before ValidateAdvice compares the parameter
        /// type with it.
        /// </summary>
        private IType aspectInitializeReasonType;

        protected override void Initialize()
        {
            base.Initialize();
            this.aspectInitializeReasonType = this.AspectWeaver.Module.Cache.GetType( typeof(AspectInitializationReason) );
        }

        protected override AdviceGroup CreateAdviceGroup() => new OnAspectsInitializedAdviceGroup( this );

        public override bool ValidateAdvice( AdviceInfo adviceInfo )
        {
            // Base validation runs first, and its failure skips the signature check.
            if ( !base.ValidateAdvice( adviceInfo ) )
            {
                return false;
            }

            IAnnotationInstance annotation = adviceInfo.Annotation;
            MethodDefDeclaration method = (MethodDefDeclaration) annotation.TargetElement;

            // For example, void M(AspectInitializationReason r) passes, while bool
            // M(AspectInitializationReason r) or a method with two parameters is reported and
            // rejected.
            if ( method.Parameters.Count != 1 ||
                 !method.ReturnParameter.ParameterType.IsIntrinsic( IntrinsicType.Void ) ||
                 !method.Parameters[0].ParameterType.Equals( this.aspectInitializeReasonType ) )
            {
                AspectWeaverMessageSource.Instance.Write( method, SeverityType.Error, "LA0143", method );
                return false;
            }

            if ( method.Visibility != Visibility.Public )
            {
                // The error names the attribute type, through its constructor's declaring type,
                // and the method.
                AspectWeaverMessageSource.Instance.Write( annotation, SeverityType.Error, "LA0087",
                                                          annotation.Value.Constructor.DeclaringType.Name, annotation.TargetElement );
                return false;
            }

            return true;
        }

        private sealed class OnAspectsInitializedAdviceGroup : AdviceGroup
        {
            private MethodDefDeclaration adviceMethod;

            public OnAspectsInitializedAdviceGroup( AdviceWeaver parent ) : base( parent )
            {
            }

            protected override void Initialize()
            {
                base.Initialize();
                // Only the master advice's method is used, and every client of this group calls
                // it.
                this.adviceMethod = (MethodDefDeclaration) this.MasterAdvice.TargetElement;
            }

            public override void ProvideTransformations( AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder )
            {
                // Registration targets the definition of the target's declaring type, so the call
                // is emitted in that type's instance initialization.
                this.AdviceWeaver.AspectWeaver.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                    aspectWeaverInstance.TargetElement.ParentType.GetTypeDefinition(),
                    new OnAspectsInitializedTypeInitializationClient( this, aspectWeaverInstance ),
                    TypeInitializationClientScopes.InstanceStage2 );
            }

            private sealed class OnAspectsInitializedTypeInitializationClient :
                ITypeInitializationClient,
                IAspectDependencyObject,
                IAspectInstanceAwareDependencyObject,
                IPriorityAwareDependencyObject
            {
                private readonly OnAspectsInitializedAdviceGroup parent;
                private readonly AspectWeaverInstance aspectWeaverInstance;
                private readonly List<AspectDependency> dependencies = new List<AspectDependency>();

                public OnAspectsInitializedTypeInitializationClient( OnAspectsInitializedAdviceGroup parent, AspectWeaverInstance aspectWeaverInstance )
                {
                    this.parent = parent;
                    this.aspectWeaverInstance = aspectWeaverInstance;
                    // The client provides a standard role that other dependencies can refer to,
                    // and adds the aspect instance's own type-level dependencies.
                    this.dependencies.Add( new ProvideAspectRoleDependency( TypeInitializationManager.StandardRoles.OnAspectsInitializedAdvice ) );
                    this.dependencies.AddRange( aspectWeaverInstance.TypeLevelDependencies );
                }

                /// <summary>
                /// The client declares no effects and is not commutative, so its position relative
                /// to other clients is kept by ordering.
                /// </summary>
                bool IAspectDependencyObject.HasEffect( string effect ) => false;

                IList<AspectDependency> IAspectDependencyObject.Dependencies => this.dependencies;

                string IAspectDependencyObject.GetDisplayName() => this.parent.adviceMethod.GetDisplayName();

                bool IAspectDependencyObject.IsCommutative => false;

                void ITypeInitializationClient.Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope )
                {
                    // The call goes in its own sequence appended to the block. The writer is
                    // attached only while emitting and detached at the end.
                    InstructionSequence sequence = block.AddInstructionSequence();
                    writer.AttachInstructionSequence( sequence );

                    // An instance advice method needs the aspect instance as the receiver; a
                    // static one is called without it.
                    if ( !this.parent.adviceMethod.IsStatic )
                    {
                        // Push the aspect instance.
                        this.aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer );
                    }

                    // The reason of the initialization (argument of InitializeAspects).
                    writer.EmitInstruction( OpCodeNumber.Ldarg_1 );
                    // The method reference is translated into the module of the emitted body, so
                    // the call is valid there.
                    writer.EmitInstructionMethod( this.parent.adviceMethod.GetCallOpCode(), this.parent.adviceMethod.Translate( block.MethodBody.Module ) );

                    writer.DetachInstructionSequence();
                }

                bool ITypeInitializationClient.IsBeforeFieldInitSupported => true;

                AspectWeaverInstance IAspectInstanceAwareDependencyObject.AspectWeaverInstance => this.aspectWeaverInstance;

                /// <summary>
                /// Ties the client's order to the priority of its aspect instance.
                /// </summary>
                int IPriorityAwareDependencyObject.Priority => this.aspectWeaverInstance.Priority;
            }
        }
    }
}
