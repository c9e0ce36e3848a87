/*
 * Marks method bodies as wrapped by state-machine-aware advice, and can add a call-identifier
 * field to async state machines. The Instance variant only reports the StateMachineAware option
 * and emits nothing. The preprocessor variant is ordered before a given transformation instance.
 * When that instance's options include RequiresAsyncCallId for an async state machine, it adds a
 * public AsyncCallId field whose value comes from AsyncCallId.GetNext. The AsyncCallId references
 * come from the module cache and reach both variants through the parent.
 */
namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    using System;
    using System.Reflection;
    using PostSharp.Aspects;
    using PostSharp.Aspects.Advices;
    using PostSharp.Aspects.Dependencies;
    using PostSharp.Reflection;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.AspectWeaver.Dependencies;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.Extensibility.Compilers;
    using PostSharp.Sdk.Utilities;

    [Obsolete( "This class will be removed or renamed in the future major version." )]
    public sealed class StateMachineMarkerTransformation : MethodBodyTransformation
    {
        private readonly Assets assets;

        public StateMachineMarkerTransformation( AspectWeaver aspectWeaver )
            :
            base( aspectWeaver )
        {
            // The module comes from the infrastructure task's project, not from the aspectWeaver
            // argument.
            var module = AspectInfrastructureTask.Project.Module;
            this.assets = module.Cache.GetItem( () => new Assets( module ) );
        }

        public override string GetDisplayName(MethodSemantics semantic)
        {
            return "Wrapped by state-machine-aware advice(s).";
        }

        /// <summary>
        /// Creates the plain marker instance, which does no state-machine preprocessing.
        /// </summary>
        [Obsolete( "Use overload with IStateMachineTransformationInstance parameter." )]
        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance )
        {
            return new Instance( this, aspectWeaverInstance );
        }

        [Obsolete( "Pass a IMethodBodyTransformationInstance" )]
        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance, IStateMachineTransformationInstance stateMachineTransformationInstance )
        {
            // An argument that does not implement IMethodBodyTransformationInstance makes this
            // cast throw InvalidCastException.
            return new StateMachinePreprocessorInstance( this, aspectWeaverInstance, (IMethodBodyTransformationInstance) stateMachineTransformationInstance );
        }

        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance, IMethodBodyTransformationInstance stateMachineTransformationInstance )
        {
            return new StateMachinePreprocessorInstance( this, aspectWeaverInstance, stateMachineTransformationInstance );
        }

        /// <summary>
        /// Reported as non-commutative, so its order relative to other transformations counts.
        /// </summary>
        public override bool IsCommutative
        {
            get { return false; }
        }

        private sealed class Instance : MethodBodyTransformationInstance
        {
            public Instance( StateMachineMarkerTransformation parent,
                 AspectWeaverInstance aspectWeaverInstance)
                :
                base( parent, aspectWeaverInstance)
            {
            }

            /// <summary>
            /// Contributes only the StateMachineAware option; its Implement emits nothing into the
            /// method body.
            /// </summary>
            public override MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                return MethodBodyTransformationOptions.StateMachineAware;
            }

            public override void Implement( MethodBodyTransformationContext context )
            {
            }
        }

        private sealed class StateMachinePreprocessorInstance : MethodBodyTransformationInstance, IStateMachinePreprocessor
        {
            private readonly StateMachineMarkerTransformation parent;
            private readonly IMethodBodyTransformationInstance stateMachineTransformationInstance;

            public StateMachinePreprocessorInstance( StateMachineMarkerTransformation parent,
                 AspectWeaverInstance aspectWeaverInstance,
                 IMethodBodyTransformationInstance stateMachineTransformationInstance )
                :
                base( parent, aspectWeaverInstance)
            {
                this.parent = parent;
                this.stateMachineTransformationInstance = stateMachineTransformationInstance;

                // If the instance does not implement IAspectDependencyObject, the as cast yields
                // null and the condition is built from that. The Order/Before dependency puts this
                // preprocessor ahead of the given instance.
                var dependencyObject = this.stateMachineTransformationInstance as IAspectDependencyObject;
                this.AddDependency( new AspectDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, new ExplicitAspectDependencyCondition( dependencyObject ) ) );
            }

            public override MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                return MethodBodyTransformationOptions.StateMachineAware;
            }

            /// <summary>
            /// Emits nothing at the method-body stage; the state-machine work is done in
            /// Implement(StateMachineInfo).
            /// </summary>
            public override void Implement( MethodBodyTransformationContext context )
            {
            }

            /// <summary>
            /// Both conditions must hold: the RequiresAsyncCallId bit in the options that the
            /// wrapped instance reports for the public method with MethodSemantics.None, and an
            /// Async state machine. Other kinds are left unchanged.
            /// </summary>
            public void Implement(StateMachineInfo stateMachineInfo)
            {
                // If the advice requires async call detection, then add a field to the state machine.
                if ((this.stateMachineTransformationInstance.GetOptionsCompatible(stateMachineInfo.PublicMethod, MethodSemantics.None) & MethodBodyTransformationOptions.RequiresAsyncCallId) != 0 && stateMachineInfo.Kind == StateMachineKind.Async)
                {
                    TypeDefDeclaration stateMachineType = stateMachineInfo.StateMachineType;

                    // GetUniqueName keeps the debugger-style name from clashing with fields the
                    // state machine type already has.
                    FieldDefDeclaration asyncCallIdField = new FieldDefDeclaration
                    {
                        Name = stateMachineType.Fields.GetUniqueName( DebuggerSpecialNames.GetDeclarationSpecialName( "asyncCallId", null, DebuggerSpecialDeclarationKind.Other ) ),
                        Attributes = FieldAttributes.Public,
                        FieldType = this.parent.assets.AsyncCallIdType
                    };

                    // The value callback emits only a call to GetNext; no store instruction is
                    // written here.
                    stateMachineInfo.IntroduceField("asyncCallId", asyncCallIdField, ( instructionWriter ) =>
                                                                                        {
                                                                                            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.parent.assets.AsyncCallIdGetNextMethod);
                                                                                        });

                }              
            }
        }

        /// <summary>
        /// AsyncCallId type and GetNext method references, shared by the preprocessor instances
        /// through the parent.
        /// </summary>
        private sealed class Assets
        {
            public readonly ITypeSignature AsyncCallIdType;
            public readonly IMethod AsyncCallIdGetNextMethod;

            public Assets(ModuleDeclaration module)
            {
                this.AsyncCallIdType = module.FindType(typeof(AsyncCallId));
                // GetNext is looked up by name alone on the AsyncCallId type definition.
                this.AsyncCallIdGetNextMethod = module.FindMethod( (INamedType)this.AsyncCallIdType.GetTypeDefinition(), "GetNext" );
            }
        }
    }
}
