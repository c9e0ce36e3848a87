/*
 * Makes a user's aspect method run from generated instance-initialization code. Each weaver's
 * ValidateAdvice checks the advised method's signature and requires it to be public. Its advice
 * group then registers a client with the TypeInitializationManager for the parent type of the
 * aspect's target. When the manager calls a client's Emit, the client appends IL that calls the
 * advised method. One client calls a parameterless void method under the OnInstanceConstructed
 * scope. The other passes argument 1 of the generated method to a method taking an
 * AspectInitializationReason, under the Instance scope.
 */
using System;
using System.Collections.Generic;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;

/// <summary>
/// Weaver for advice on a parameterless void method whose call is emitted under the
/// OnInstanceConstructed initialization scope.
/// </summary>
internal sealed class InstanceConstructedAdviceWeaver : AdviceWeaver
{
    protected override AdviceGroup CreateAdviceGroup()
    {
        return new InstanceConstructedAdviceGroup( this );
    }
    /// <summary>
    /// Stops at the first failing check and returns false, so each rejected advice reports one
    /// error: base validation, then signature (LA0142), then visibility (LA0087).
    /// </summary>
    public override bool ValidateAdvice( AdviceInfo adviceInfo )
    {
        if (!base.ValidateAdvice( adviceInfo ))
        {
            return false;
        }

        IAnnotationInstance aspectInstanceAnnotation = adviceInfo.Annotation;
        // The cast assumes the annotation targets a method definition; any other target element
        // throws InvalidCastException here.
        MethodDefDeclaration targetMethod = (MethodDefDeclaration) aspectInstanceAnnotation.TargetElement;
        

        // Because the signature check comes first, a non-public method with parameters or a
        // non-void return reports only LA0142, never LA0087.
        if (targetMethod.Parameters.Count != 0 ||
            !IntrinsicTypeSignature.Is( targetMethod.ReturnParameter.ParameterType, IntrinsicType.Void ))
        {
            ((MessageSource) SdkMessages.Messages).Write( (MessageLocation) targetMethod, SeverityType.Error, "LA0142", targetMethod );
            return false;
        }

        if (targetMethod.Visibility != Visibility.Public)
        {
            // The message receives the aspect type's name, taken from the declaring type of the
            // annotation's constructor, plus the offending target element.
            SdkMessages.Messages.Write(aspectInstanceAnnotation, SeverityType.Error, "LA0087", aspectInstanceAnnotation.Value.Constructor.DeclaringType.Name, aspectInstanceAnnotation.TargetElement );
            return false;
        }
        return true;
    }

    private class InstanceConstructedAdviceGroup : AdviceGroup
    {
        /// <summary>
        /// Set in Initialize from MasterAdvice; Emit and GetDisplayName read it, so Initialize must
        /// have run before any client emits.
        /// </summary>
        MethodDefDeclaration methodDef;
        protected override void Initialize()
        {
            base.Initialize();
            this.methodDef = (MethodDefDeclaration) MasterAdvice.TargetElement;
        }

        public InstanceConstructedAdviceGroup(AdviceWeaver parent) : base(parent)
        {
        }

        #region IAdviceGroup Members

        /// <summary>
        /// Adds nothing to the adder; the work happens later, when the type initialization manager
        /// calls the registered client's Emit for the parent type definition.
        /// </summary>
        public override void ProvideTransformations(AspectWeaverInstance aspectWeaver, AspectWeaverTransformationAdder adder)
        {
            this.AdviceWeaver.AspectWeaver.AspectInfrastructureTask.TypeInitializationManager.RegisterClient( aspectWeaver.TargetElement.ParentType.GetTypeDefinition(), new InstanceConstructedInitializationClient(this, aspectWeaver), TypeInitializationClientScopes.OnInstanceConstructed );
        }

        #endregion

        /// <summary>
        /// Emits the call to the advised method and exposes the aspect instance's dependencies and
        /// priority so the manager can order it among other clients.
        /// </summary>
        internal class InstanceConstructedInitializationClient : ITypeInitializationClient, IAspectDependencyMarker, IPriorityAwareDependencyObject, IAspectDependencyObject
        {
            #region Fields
            private readonly InstanceConstructedAdviceGroup parent;
            private readonly AspectWeaverInstance aspectWeaverInstance;
            #endregion

            #region Constructors
            public InstanceConstructedInitializationClient( InstanceConstructedAdviceGroup parent, AspectWeaverInstance aspectWeaverInstance )
            {
                this.parent = parent;
                this.aspectWeaverInstance = aspectWeaverInstance;
            }
            #endregion

            #region ITypeInitializationClient Members

            public void Emit( InstructionWriter writer, InstructionBlock instanceBlock, TypeInitializationClientScopes scopes )
            {
                // The new sequence is appended after existing sequences in the block, so the call
                // follows code placed there earlier; Attach and Detach must stay paired around the
                // emitted instructions.
                InstructionSequence sequence = instanceBlock.AddInstructionSequence(null, NodePosition.After);
                writer.AttachInstructionSequence( sequence );
                // An instance method needs the aspect runtime instance as its receiver, loaded
                // from the aspect's field; a static method is called with nothing on the stack.
                if (!this.parent.methodDef.IsStatic)
                    this.aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, null );
                // Translate produces a reference to the method valid in the module that owns the
                // method body being written, and GetCallOpCode picks the call opcode for that
                // method.
                writer.EmitInstructionMethod( this.parent.methodDef.GetCallOpCode(), this.parent.methodDef.Translate(instanceBlock.MethodBody.Module) );
                writer.DetachInstructionSequence();
            }

            public bool IsBeforeFieldInitSupported
            {
                get { return true; }
            }

            #endregion

            #region IAspectDependencyObject Members

            /// <summary>
            /// Reports no effect for any transformation name.
            /// </summary>
            bool IAspectDependencyObject.HasEffect( string transformationName )
            {
                return false;
            }

            /// <summary>
            /// Only the aspect instance's type-level dependencies; unlike the initialization-reason
            /// client, no fixed dependencies are added.
            /// </summary>
            IEnumerable<AspectDependency> IAspectDependencyObject.Dependencies
            {
                get { return this.aspectWeaverInstance.TypeLevelDependencies; }
            }

            string IAspectDependencyObject.GetDisplayName()
            {
                return parent.methodDef.GetDisplayName();
            }

            /// <summary>
            /// Marked non-commutative, so the dependency resolver does not treat this object as
            /// freely swappable with others.
            /// </summary>
            bool IAspectDependencyObject.IsCommutative
            {
                get { return false; }
            }

            #endregion

            #region Variables

            #region IAspectDependencyMarker Members

            AspectWeaverInstance IAspectDependencyMarker.AspectWeaverInstance
            {
                get { return aspectWeaverInstance; }
            }

            #endregion

            #region IPriorityAwareDependencyObject Members

            /// <summary>
            /// Uses the aspect weaver instance's priority unchanged.
            /// </summary>
            int IPriorityAwareDependencyObject.Priority
            {
                get { return aspectWeaverInstance.Priority; }
            }

            #endregion

            #endregion
        }
    }

    
}

/// <summary>
/// Weaver for advice on a void method taking a single AspectInitializationReason, which receives
/// the reason value from the generated initialization code.
/// </summary>
internal sealed class InitializationReasonAdviceWeaver : AdviceWeaver
{
    #region Fields
    /// <summary>
    /// Resolved in Initialize; ValidateAdvice compares the advised method's parameter type against
    /// it.
    /// </summary>
    private IType aspectInitializationReasonType;
    #endregion

    #region AdviceGroup methods
    protected override void Initialize()
    {
        base.Initialize();
        // Looked up through the module's cache so it can be compared with parameter types declared
        // in this module.
        this.aspectInitializationReasonType = (IType) this.AspectWeaver.Module.Cache.GetType( typeof(AspectInitializationReason) );
    }

    protected override AdviceGroup CreateAdviceGroup()
    {
        return new InitializationReasonAdviceGroup( this );
    }

    public override bool ValidateAdvice( AdviceInfo adviceInfo )
    {
        if (!base.ValidateAdvice( adviceInfo ))
        {
            return false;
        }

        IAnnotationInstance aspectInstanceAnnotation = adviceInfo.Annotation;
        MethodDefDeclaration targetMethod = (MethodDefDeclaration) aspectInstanceAnnotation.TargetElement;
        

        // The || chain short-circuits, so Parameters[0] is read only after the count is confirmed
        // to be exactly 1.
        if (targetMethod.Parameters.Count != 1 ||
            !IntrinsicTypeSignature.Is( targetMethod.ReturnParameter.ParameterType, IntrinsicType.Void ) ||
            !targetMethod.Parameters[0].ParameterType.Equals( this.aspectInitializationReasonType ))
        {
            ((MessageSource) SdkMessages.Messages).Write( (MessageLocation) targetMethod, SeverityType.Error, "LA0143", targetMethod );
            return false;
        }

        if (targetMethod.Visibility != Visibility.Public)
        {
            // Same visibility rule and message as the instance-constructed weaver, reached only
            // after the signature passes.
            SdkMessages.Messages.Write(aspectInstanceAnnotation, SeverityType.Error, "LA0087", aspectInstanceAnnotation.Value.Constructor.DeclaringType.Name, aspectInstanceAnnotation.TargetElement );
            return false;
        }
        return true;
    }

    #endregion

    #region AdviceGroup
    private class InitializationReasonAdviceGroup : AdviceGroup
    {
        #region Fields
        MethodDefDeclaration methodDef;
        #endregion

        #region Methods

        protected override void Initialize()
        {
            base.Initialize();
            // The advised method; Emit and GetDisplayName depend on this being set before use.
            this.methodDef = (MethodDefDeclaration) MasterAdvice.TargetElement;
        }

        public InitializationReasonAdviceGroup(AdviceWeaver parent) : base(parent)
        {
        }

        #region IAdviceGroup Members

        public override void ProvideTransformations(AspectWeaverInstance aspectWeaver, AspectWeaverTransformationAdder adder)
        {
            // Registered under the Instance scope, whereas the instance-constructed weaver uses
            // OnInstanceConstructed.
            this.AdviceWeaver.AspectWeaver.AspectInfrastructureTask.TypeInitializationManager.RegisterClient( aspectWeaver.TargetElement.ParentType.GetTypeDefinition(), new InitializationReasonInitializationClient(this, aspectWeaver), TypeInitializationClientScopes.Instance );
        }

        #endregion
    
        #endregion

        internal sealed class InitializationReasonInitializationClient : ITypeInitializationClient, IAspectDependencyMarker, IPriorityAwareDependencyObject, IAspectDependencyObject
        {
            #region Fields
            /// <summary>
            /// Shared by every client: provides the InitializeAspectInstanceAdvice role and adds an
            /// Order/Before dependency on objects of the same aspect instance that hold the
            /// system-initialization, user-initialization or instantiation role.
            /// </summary>
            private readonly static AspectDependency[] defaultDependencies = new AspectDependency[]
                {
                    new ProvideAspectRoleDependency("InitializeAspectInstanceAdvice"),
                    new AspectDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, 
                            new AndDependencyCondition(
                                new SameAspectInstanceDependencyCondition(),
                                new OrDependencyCondition(
                                    new AspectRoleDependencyCondition("AspectSystemInitialization"),
                                    new AspectRoleDependencyCondition("AspectUserInitialization"),
                                    new AspectRoleDependencyCondition("AspectInstantiation")
                                )
                         ) )
                };

            private readonly InitializationReasonAdviceGroup parent;
            private readonly AspectWeaverInstance aspectWeaverInstance;
            /// <summary>
            /// Fixed defaults followed by the aspect instance's type-level dependencies, built once
            /// in the constructor.
            /// </summary>
            private readonly AspectDependency[] dependencies;
            #endregion

            #region Constructors
            public InitializationReasonInitializationClient( InitializationReasonAdviceGroup parent, AspectWeaverInstance aspectWeaverInstance )
            {
                this.parent = parent;
                this.aspectWeaverInstance = aspectWeaverInstance;

                // Concat dependencies.
                this.dependencies = new AspectDependency[ defaultDependencies.Length + aspectWeaverInstance.TypeLevelDependencies.Count ];
                defaultDependencies.CopyTo( this.dependencies, 0 );
                aspectWeaverInstance.TypeLevelDependencies.CopyTo( this.dependencies, defaultDependencies.Length );

            }
            #endregion

            #region ITypeInitializationClient Members

            public void Emit( InstructionWriter writer, InstructionBlock instanceBlock, TypeInitializationClientScopes scopes )
            {
                InstructionSequence sequence = instanceBlock.AddInstructionSequence(null, NodePosition.After);
                writer.AttachInstructionSequence( sequence );
                if (!this.parent.methodDef.IsStatic)
                    this.aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, null );
                // Pushes argument 1 of the method that owns instanceBlock as the call's single
                // argument, so the advised method receives whatever that argument holds.
                writer.EmitInstruction( OpCodeNumber.Ldarg_1 );
                
                // Invocation
                writer.EmitInstructionMethod( this.parent.methodDef.GetCallOpCode(), this.parent.methodDef.Translate(instanceBlock.MethodBody.Module) );
                writer.DetachInstructionSequence();
            }

            public bool IsBeforeFieldInitSupported
            {
                get { return true; }
            }

            #endregion

            #region IAspectDependencyObject Members

            bool IAspectDependencyObject.HasEffect( string transformationName )
            {
                return false;
            }

            /// <summary>
            /// Returns the concatenated array, so ordering honours both the fixed role dependencies
            /// and the aspect's own type-level ones.
            /// </summary>
            IEnumerable<AspectDependency> IAspectDependencyObject.Dependencies
            {
                get { return this.dependencies; }
            }

            string IAspectDependencyObject.GetDisplayName()
            {
                return parent.methodDef.GetDisplayName();
            }

            bool IAspectDependencyObject.IsCommutative
            {
                get { return false; }
            }

            #endregion

            #region Variables

            #region IAspectDependencyMarker Members

            AspectWeaverInstance IAspectDependencyMarker.AspectWeaverInstance
            {
                get { return aspectWeaverInstance; }
            }

            #endregion

            #region IPriorityAwareDependencyObject Members

            /// <summary>
            /// Priority comes straight from the aspect weaver instance, as in the other client.
            /// </summary>
            int IPriorityAwareDependencyObject.Priority
            {
                get { return aspectWeaverInstance.Priority; }
            }

            #endregion

            #endregion
        }
    }

    #endregion
}
