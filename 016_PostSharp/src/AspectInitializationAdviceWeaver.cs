/*
 * Weaves advice methods that run while instances of the target type are initialized.
 * ValidateAdvice accepts only a public method returning void with a single parameter of the
 * AspectInitializationReason type, resolved in Initialize. Each advice gets its own
 * InitializationAdviceGroup, because the grouping key is not overridden. That group registers a
 * TypeInitializationClient with the type initialization manager at the InstanceStage2 scope. When
 * the manager calls Emit, the client appends instructions that load the aspect instance for
 * instance methods, then load argument 1 as the reason, then call the advice method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

internal sealed class AspectInitializationAdviceWeaver : AdviceWeaver
{
    /// <summary>
    /// Null until Initialize runs; ValidateAdvice compares each advice's parameter type against it
    /// with Equals.
    /// </summary>
    private IType aspectInitializationReason;

    protected override void Initialize()
    {
        base.Initialize();
        // The reason type is resolved through the woven module's cache, so the comparison is made
        // against a type of the same module.
        this.aspectInitializationReason = (IType) this.AspectWeaver.Module.Cache.GetType(typeof (AspectInitializationReason));
    }

    /// <summary>
    /// The base grouping key is empty with the master flag set, so AddAdvice gives each advice a
    /// unique "__N" group of its own and makes it that group's master.
    /// </summary>
    protected override AdviceGroup CreateAdviceGroup()
    {
        return new InitializationAdviceGroup( this );
    }

    /// <summary>
    /// The base check runs first; if it rejects the advice, false is returned without reporting
    /// anything further here.
    /// </summary>
    public override bool ValidateAdvice( AdviceInfo adviceInfo )
    {
        if ( !base.ValidateAdvice( adviceInfo ) )
            return false;

        IAnnotationInstance adviceAttribute = adviceInfo.Annotation;

        // The annotation's target is assumed to be a method definition; the cast throws if it is
        // not.
        MethodDefDeclaration method = (MethodDefDeclaration) adviceAttribute.TargetElement;

        // Any one failing condition reports LA0143 at the method. Example: a method taking one
        // AspectInitializationReason and returning int fails on the return type.
        if ( method.Parameters.Count != 1 || !TypeSignatures.IntrinsicTypeSignature.Is( (ITypeSignature)method.ReturnParameter.ParameterType, IntrinsicType.Void) ||
            !method.Parameters[0].ParameterType.Equals( this.aspectInitializationReason ) )
        {
            SdkMessages.Messages.Write( (MessageLocation) method, SeverityType.Error, "LA0143", method );
            return false;
        }

        // Any visibility other than public, including internal, reports LA0087 with the attribute
        // type's name and the target.
        if ( method.Visibility != Visibility.Public )
        {
            SdkMessages.Messages.Write(adviceAttribute, SeverityType.Error, "LA0087", adviceAttribute.Value.Constructor.DeclaringType.Name,  adviceAttribute.TargetElement);
            return false;
        }



        return true;
    }

    #region Group
    private class InitializationAdviceGroup : AdviceGroup
    {
        /// <summary>
        /// Taken from the master advice's target in Initialize; Emit uses it for the call and
        /// GetDisplayName uses it for the name.
        /// </summary>
        private MethodDefDeclaration method;

        public InitializationAdviceGroup( AdviceWeaver parent )
            : base( parent )
        {

        }

        protected override void Initialize()
        {
            base.Initialize();

            this.method = (MethodDefDeclaration) this.MasterAdvice.TargetElement;
        }


        /// <summary>
        /// The client is registered against the generic type definition of the target's parent
        /// type; no transformation is added through the adder.
        /// </summary>
        public override void ProvideTransformations( AspectWeaverInstance instance, AspectWeaverTransformationAdder adder )
        {
            // Register client to type initialization.
            this.AdviceWeaver.AspectWeaver.AspectInfrastructureTask.TypeInitializationManager.RegisterClient(
                instance.TargetElement.ParentType.GetTypeDefinition(), new TypeInitializationClient( this, instance ),
                TypeInitializationClientScopes.InstanceStage2 );

        }

        /// <summary>
        /// Plays two roles: the type initialization manager calls Emit to write the call, and the
        /// dependency system orders it by the aspect instance's priority and type-level
        /// dependencies.
        /// </summary>
        internal sealed class TypeInitializationClient : ITypeInitializationClient, IAspectDependencyMarker, IPriorityAwareDependencyObject, IAspectDependencyObject
        {
            private readonly InitializationAdviceGroup parent;
            private readonly AspectWeaverInstance aspectWeaverInstance;

            public TypeInitializationClient( InitializationAdviceGroup parent, AspectWeaverInstance aspectWeaverInstance )
            {
                this.parent = parent;
                this.aspectWeaverInstance = aspectWeaverInstance;
            }

            /// <summary>
            /// Reports no effect for every scope, and IsCommutative is false, so ordering between
            /// it and other clients is not treated as interchangeable.
            /// </summary>
            bool IAspectDependencyObject.HasEffect( string scope ) => false;

            IEnumerable<AspectDependency> IAspectDependencyObject.Dependencies => this.aspectWeaverInstance.TypeLevelDependencies;

            string IAspectDependencyObject.GetDisplayName() => this.parent.method.GetDisplayName();

            bool IAspectDependencyObject.IsCommutative => false;

            void ITypeInitializationClient.Emit( InstructionWriter writer, InstructionBlock initStaticInstructionBlock, TypeInitializationClientScopes scopes )
            {
                // A fresh sequence is added to the initialization block with NodePosition.After
                // and no reference sequence, and the writer is attached to it, so the instructions
                // below go into it until DetachInstructionSequence.
                InstructionSequence aspectInitializeSequence = initStaticInstructionBlock.AddInstructionSequence( null,
                                                                                                                  NodePosition
                                                                                                                      .
                                                                                                                      After,
                                                                                                                  null );
                writer.AttachInstructionSequence( aspectInitializeSequence );

                // An instance advice needs the aspect object as its receiver, loaded from the
                // aspect's runtime instance field; a static advice skips this, and only the reason
                // is pushed.
                if ( !parent.method.IsStatic )
                {
                    // Emit the instance of the aspect.
                    aspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, null );
                }

                // Emit the reason.
                writer.EmitInstruction( OpCodeNumber.Ldarg_1 );

                // After Ldarg_1 pushes the initialization method's first argument as the reason,
                // the advice is called with the opcode GetCallOpCode picks and is translated into
                // the module of the method body being written.
                writer.EmitInstructionMethod( parent.method.GetCallOpCode(), parent.method.Translate( initStaticInstructionBlock.MethodBody.Module ) );

                writer.DetachInstructionSequence();
            }

            /// <summary>
            /// Reports that this client can be used when the type is marked beforefieldinit.
            /// </summary>
            bool ITypeInitializationClient.IsBeforeFieldInitSupported => true;

            AspectWeaverInstance IAspectDependencyMarker.AspectWeaverInstance => this.aspectWeaverInstance;

            /// <summary>
            /// Ordering among dependency objects uses the aspect instance's priority.
            /// </summary>
            int IPriorityAwareDependencyObject.Priority => this.aspectWeaverInstance.Priority;
        }
    }
    #endregion
}
