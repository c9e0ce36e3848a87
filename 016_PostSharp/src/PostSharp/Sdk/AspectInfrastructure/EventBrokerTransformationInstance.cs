#region Using Directives
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects.Dependencies;
using PostSharp.Hosting;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using TypeAttributes = System.Reflection.TypeAttributes;
using FieldAttributes = System.Reflection.FieldAttributes;
using Aspects = PostSharp.Aspects;
using MethodInfo = System.Reflection.MethodInfo;
#endregion

namespace PostSharp.Sdk.AspectInfrastructure 
{
    /// <summary>
    /// Holds the generated members for one event. The fields below are filled by CreateEventBroker
    /// and its helpers and read by Implement, so CreateEventBroker has to run first.
    /// </summary>
    internal class EventBrokerTransformationInstance : IDependencyTransformationInstance
    {
        /// <summary>
        /// Resolves the delegate's Invoke method and constructor once. They are closed over the
        /// event type's generic arguments when that type is a generic instance; otherwise
        /// delegateGenericMap is never assigned, and GetGenericInstance receives its default value.
        /// </summary>
        public EventBrokerTransformationInstance( EventDeclaration targetEvent, AspectInfrastructureTask aspectInfrastructureTask )
        {
            this.aspectInfrastructureTask = aspectInfrastructureTask;
            this.targetEvent = targetEvent;
            this.module = targetEvent.Module;
            // References to EventBroker and related types come from the module cache; the factory
            // builds a new Assets when the cache does not already hold one.
            this.assets = module.Cache.GetItem( () => new Assets(module) );

            if (this.targetEvent.EventType.IsGenericInstance)
                this.delegateGenericMap = this.targetEvent.EventType.GetGenericContext(GenericContextOptions.None);

            // The constructor is looked up on the generic definition and then instanced with the
            // same map as Invoke. For an event of type EventHandler<int>, both end up bound to
            // int.
            this.delegateInvokeMethod = module.FindMethod( targetEvent.EventType, "Invoke" ).GetGenericInstance( this.delegateGenericMap );
            this.delegateConstructor = module.FindMethod( targetEvent.EventType, ".ctor", BindingOptions.RequireGenericDefinition ).GetGenericInstance( this.delegateGenericMap );
        }

        private readonly EventDeclaration targetEvent;
        private readonly ModuleDeclaration module;
        private readonly IMethod delegateInvokeMethod;
        /// <summary>
        /// The nested broker type, created in CreateEventBroker. It carries the constructor,
        /// Intercept, OnHandlerInvoked and the SubscribeImpl or UnsubscribeImpl methods.
        /// </summary>
        private TypeDefDeclaration brokerType;
        private MethodDefDeclaration eventBrokerConstructor;
        /// <summary>
        /// Broker instance method with the delegate's signature. The mapping writer wraps it in a
        /// new delegate of the event type whenever redirected add or remove code loads its handler
        /// argument.
        /// </summary>
        private MethodDefDeclaration interceptMethod;
        private readonly IMethod delegateConstructor;
        /// <summary>
        /// Private method on the declaring type that casts a Delegate to the event type and calls
        /// Invoke. It is set as the event's fire semantic and is called from OnHandlerInvoked.
        /// </summary>
        private MethodDefDeclaration invokeHandlerMethod;
        /// <summary>
        /// Set in CreateInvokeHandlerMethod and read when Intercept and OnHandlerInvoked are built,
        /// which is why the invoke method is created before them.
        /// </summary>
        private bool delegateHasVoidReturnType;
        /// <summary>
        /// Field added to the declaring type to hold the broker. It is static exactly when the
        /// event is static, and InitializationClient assigns it.
        /// </summary>
        private FieldDefDeclaration eventBrokerInstanceField;
        private MethodDefDeclaration onHandlerInvokedMethod;
        private readonly GenericMap delegateGenericMap;
        private readonly Assets assets;
        private readonly AspectInfrastructureTask aspectInfrastructureTask;
        /// <summary>
        /// Tag key marking an event that already has a broker, so EnableEventBroker does its work
        /// once per event.
        /// </summary>
        private static readonly TagId eventBrokerTagId = TagId.Register( "819223E2-7637-4F18-A61C-D612A65A263B" );

        /// <summary>
        /// Types and EventBroker members that the generated code refers to, resolved against one
        /// module.
        /// </summary>
        private class Assets
        {
            public readonly IType EventBrokerType;
            public readonly IMethod EventBrokerConstructor; 
            public readonly ITypeSignature DelegateType;
            public readonly ITypeSignature ArgumentsType;
            public readonly IMethod EventBrokerGetInstanceMethod;
            public readonly IMethod EventBrokerOnEventFiredMethod;
            public readonly IMethod EventBrokerAddHandlerMethod;
            public readonly IMethod EventBrokeRemoveHandlerMethod;

            public Assets( ModuleDeclaration module )
            {
                this.EventBrokerType = (IType) module.FindType(typeof(global::PostSharp.Aspects.Internals.EventBroker));
                this.EventBrokerConstructor = module.FindMethod( EventBrokerType, ".ctor" );
                this.DelegateType = module.FindType(typeof(Delegate));
                this.ArgumentsType = module.FindType(typeof(Aspects.Arguments));
                this.EventBrokerGetInstanceMethod = module.FindMethod(this.EventBrokerType, "get_Instance");
                this.EventBrokerOnEventFiredMethod = module.FindMethod(this.EventBrokerType, "OnEventFired");
                this.EventBrokerAddHandlerMethod = module.FindMethod(this.EventBrokerType, "AddHandler");
                this.EventBrokeRemoveHandlerMethod = module.FindMethod(this.EventBrokerType, "RemoveHandler");
            }
        }


        /// <summary>
        /// A second call for the same event returns at once, because the first call stores its
        /// instance as a tag on the event. The tag is set only after CreateEventBroker has
        /// finished.
        /// </summary>
        public static void EnableEventBroker( AspectInfrastructureTask task, EventDeclaration targetEvent, IDependencyTransformationInstance invokeTransformation )
        {
            EventBrokerTransformationInstance instance = (EventBrokerTransformationInstance)targetEvent.GetTag(eventBrokerTagId);
            if (instance != null)
                return;

            instance = new EventBrokerTransformationInstance(targetEvent, task);
            instance.CreateEventBroker(task);

            targetEvent.SetTag(eventBrokerTagId, instance);
            // CreateEventBroker has already registered this instance for the invoke method; the
            // supplied invokeTransformation is added for the same method after it.
            task.TransformationInstances.Add(instance.invokeHandlerMethod, invokeTransformation);
        }

        /// <summary>
        /// Dispatches on the semantic of the method being woven. Add and remove accessors get the
        /// subscribe rewrite, and the fire semantic, which CreateEventBroker assigns to the invoke
        /// method, gets the invoke redirection. Any other semantic throws.
        /// </summary>
        public void Implement( MethodBodyTransformationContext context )
        {
            switch (context.MethodSemantic)
            {
                case MethodSemantics.AddOn:
                case MethodSemantics.RemoveOn:
                    this.ImplementBindingSubscribeHandler(context);
                    break;

                case MethodSemantics.Fire:
                    this.ImplementBindingInvokeHandler(context);
                    break;

                default:
                    throw ExceptionHelper.CreateInvalidEnumerationValueException(context.MethodSemantic, "context.MethodSemantic");
            }
        }


        /// <summary>
        /// Wraps the mapping of an original accessor so that code redirected into a broker method
        /// or the invoke method finds its instance and arguments. Signature, generic map and
        /// value-type information pass through to the wrapped mapping. The instance type is always
        /// the canonical instance of the event's declaring type.
        /// </summary>
        sealed class EventBrokerMethodMapping : MethodMapping
        {
            readonly EventBrokerTransformationInstance parent;
            private readonly MethodSemantics semantic;
            readonly MethodMapping underlying;

            public EventBrokerMethodMapping(MethodMapping underlying, EventBrokerTransformationInstance parent, MethodSemantics semantics)
                : base(underlying.Task, underlying.MethodMappingInformation)
            {
                // Rejects a wrapped mapping whose module differs from this mapping's own Module.
                if (this.Module != underlying.Module) throw new ArgumentException("Module mismatch.");

                this.underlying = underlying;
                this.parent = parent;
                this.semantic = semantics;
            }

            public override MethodMappingWriter CreateWriter()
            {
                return new Writer(this);
            }

            public override GenericMap GenericMap
            {
                get { return this.underlying.GenericMap; }
            }


            public override IMethodSignature MethodSignature
            {
                get { return this.underlying.MethodSignature; }
            }

            public override ITypeSignature InstanceType
            {
                get { return GenericHelper.GetCanonicalGenericInstance(parent.targetEvent.DeclaringType); }
            }

            public override bool IsValueType
            {
                get { return this.underlying.IsValueType; }
            }

            public override ITypeSignature InstanceValueType
            {
                get { return this.underlying.InstanceValueType; }
            }

            class Writer : MethodMappingWriter
            {
                private readonly EventBrokerMethodMapping parent;

                public Writer( EventBrokerMethodMapping parent ) : base( parent )
                {
                    this.parent = parent;
                }

                /// <summary>
                /// For Fire, the code runs in the invoke method on the declaring type, so the
                /// instance is argument 0, or null for a static event. In SubscribeImpl or
                /// UnsubscribeImpl, argument 0 is the broker, so the owning object is read through
                /// its Instance getter. It is cast to the declaring type only when the caller asks
                /// for a cast.
                /// </summary>
                public override void EmitLoadInstance( bool cast, InstructionWriter instructionWriter )
                {

                    if (parent.semantic == MethodSemantics.Fire)
                    {
                        if (this.parent.parent.targetEvent.IsStatic)
                            instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                        else
                            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                    }
                    else
                    {
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);

                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, parent.parent.assets.EventBrokerGetInstanceMethod);

                        if (cast)
                            instructionWriter.EmitInstructionType(OpCodeNumber.Castclass,
                                GenericHelper.GetCanonicalGenericInstance(
                                    parent.parent.targetEvent.DeclaringType));

                    }
                }

                /// <summary>
                /// Storing the instance, storing context items and storing by-ref arguments all
                /// throw through this mapping; only loads are available.
                /// </summary>
                public override void EmitStoreInstance( bool cast, InstructionWriter writer, Action<InstructionWriter> loadValueAction )
                {
                    throw new NotSupportedException();
                }


                public override void EmitStoreContextItemIntoLocal( MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter, ref LocalVariableSymbol local,
                                                                   out bool mayBeNull )
                {
                    throw new NotSupportedException();
                }


                /// <summary>
                /// For Fire, index counts the invoke method's parameters starting at the handler,
                /// and an instance method shifts it by one for this; index 0 in an instance invoke
                /// method loads ldarg 1, the handler. For add or remove, the caller's delegate is
                /// replaced by a new delegate of the event type bound to the broker's Intercept.
                /// The original accessor code therefore subscribes the broker itself to the
                /// underlying event.
                /// </summary>
                public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
                {
                    if (this.parent.semantic == MethodSemantics.Fire)
                    {
                        int innerIndex = this.parent.MethodMappingInformation.IsStatic ? index : index + 1;
                        instructionWriter.EmitInstructionInt16(OpCodeNumber.Ldarg, (short) innerIndex);
                    }
                    else
                    {
                        // An accessor takes exactly one argument, the handler, so any other index
                        // is out of range.
                        if (index != 0)
                            throw new ArgumentOutOfRangeException("index");

                        instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                        // The broker (argument 0 of SubscribeImpl or UnsubscribeImpl) becomes the
                        // delegate target, and Intercept's canonical instance supplies the
                        // function pointer.
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Ldftn,
                                                                GenericHelper.GetCanonicalGenericInstance(parent.parent.interceptMethod));
                        instructionWriter.EmitInstructionMethod(OpCodeNumber.Newobj,
                                                                parent.parent.delegateConstructor);
                    }
                }

                public override void EmitStoreByRefArgument( int index, Action<InstructionWriter> getValueAction,
                                                            InstructionWriter instructionWriter )
                {
                    throw new NotSupportedException();
                }
            }
        }


        /// <summary>
        /// Type-initialization client that creates the broker and stores it in the broker field. It
        /// declares that it provides the AspectInfrastructure role, and it reports no effects.
        /// </summary>
        class InitializationClient : ITypeInitializationClient, IAspectDependencyObject
        {
            readonly EventBrokerTransformationInstance parent;
            private readonly AspectDependencyCollection dependencies = new AspectDependencyCollection();

            public InitializationClient( EventBrokerTransformationInstance parent )
            {   
                this.parent = parent;
                this.dependencies.Add(new ProvideAspectRoleDependency("AspectInfrastructure"));
            }

            #region ITypeInitializationClient Members

            public void Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope )
            {
                // Emits into a sequence of its own, added to the supplied block with
                // NodePosition.After and marked hidden for debuggers.
                InstructionSequence sequence = block.AddInstructionSequence(null, NodePosition.After, null);
                writer.AttachInstructionSequence(sequence);
                writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                // Static event: the broker is built with a null instance and stored in the static
                // field. Instance event: the first ldarg.0 is the target of stfld, and the second
                // is passed to the broker constructor as the owning instance.
                if (parent.targetEvent.IsStatic)
                {
                    writer.EmitInstruction(OpCodeNumber.Ldnull);
                    writer.EmitInstructionMethod(OpCodeNumber.Newobj,
                                                 GenericHelper.GetCanonicalGenericInstance(parent.eventBrokerConstructor));
                    writer.EmitInstructionField(OpCodeNumber.Stsfld,
                                                GenericHelper.GetCanonicalGenericInstance(parent.eventBrokerInstanceField));
                }
                else
                {
                    writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                    writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                    writer.EmitInstructionMethod(OpCodeNumber.Newobj,
                                                 GenericHelper.GetCanonicalGenericInstance(parent.eventBrokerConstructor));
                    writer.EmitInstructionField(OpCodeNumber.Stfld,
                                                GenericHelper.GetCanonicalGenericInstance(parent.eventBrokerInstanceField));

                }

                writer.DetachInstructionSequence();
            }


            /// <summary>
            /// Returns true, so the client accepts the BeforeFieldInit scope that CreateEventBroker
            /// uses for static events.
            /// </summary>
            public bool IsBeforeFieldInitSupported
            {
                get { return true; }
            }

            #endregion

            #region AspectDependencies.IAspectDependencyObject Members

            bool IAspectDependencyObject.HasEffect(string effect)
            {
                return false;
            }

            IEnumerable<AspectDependency> IAspectDependencyObject.Dependencies
            {
                get { return this.dependencies; }
            }

            /// <summary>
            /// Joins the event name and " EventBroker"; for an event named Changed this gives
            /// "Changed EventBroker".
            /// </summary>
            public string GetDisplayName()
            {
                return this.parent.targetEvent.Name + " EventBroker";
            }


            public bool IsCommutative
            {
                get { return true; }
            }

            #endregion
        }

        /// <summary>
        /// Block, leave target and mapping for a newly created SubscribeImpl or UnsubscribeImpl
        /// method, handed to AddRedirection.
        /// </summary>
        private class RedirectInfo
        {
            public InstructionBlock InstructionBlock;
            public InstructionSequence LeaveBranchTarget;
            public MethodMapping MethodMapping;
        }

        /// <summary>
        /// Redirects the invoke method's body through a Fire mapping, so redirected code loads the
        /// declaring instance and the invoke method's own parameters directly. The context's leave
        /// target and return variable are reused unchanged.
        /// </summary>
        private void ImplementBindingInvokeHandler(MethodBodyTransformationContext context)
        {
            context.AddRedirection(context.InstructionBlock, context.LeaveBranchTarget,
                                   new EventBrokerMethodMapping(context.MethodMapping, this, MethodSemantics.Fire), context.ReturnValueVariable);
        }

        /// <summary>
        /// Builds the broker's family virtual OnHandlerInvoked(Delegate handler, Arguments
        /// arguments), which returns object. The body loads the declaring instance for instance
        /// events, then the handler, then each delegate parameter read from the Arguments object.
        /// It calls the invoke method and returns the result as object, or null for a void
        /// delegate. invokeHandlerMethod and delegateHasVoidReturnType must already be set.
        /// </summary>
        private void CreateOnHandlerInvokedMethods(InstructionWriter instructionWriter)
        {
            IMethod canonicalDefaultInvokeHandlerInstance
                = GenericHelper.GetCanonicalGenericInstance(this.invokeHandlerMethod);

            this.onHandlerInvokedMethod = new MethodDefDeclaration();
            this.onHandlerInvokedMethod.Attributes = System.Reflection.MethodAttributes.Family |
                                              System.Reflection.MethodAttributes.Virtual |
                                              System.Reflection.MethodAttributes.HideBySig;
            this.onHandlerInvokedMethod.Name = "OnHandlerInvoked";

            this.brokerType.Methods.Add(this.onHandlerInvokedMethod);

            this.onHandlerInvokedMethod.ReturnParameter =
                ParameterDeclaration.CreateReturnParameter(module.Cache.GetIntrinsic(IntrinsicType.Object));

            ParameterDeclaration param0 = new ParameterDeclaration(0, "handler", this.assets.DelegateType);
            this.onHandlerInvokedMethod.Parameters.Add(param0);

            ParameterDeclaration param1 = new ParameterDeclaration(1, "arguments", this.assets.ArgumentsType);
            this.onHandlerInvokedMethod.Parameters.Add(param1);


            this.onHandlerInvokedMethod.MethodBody = new MethodBodyDeclaration();
            this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock = this.onHandlerInvokedMethod.MethodBody.CreateInstructionBlock();
            InstructionBlock block = this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock.AddChildBlock(NodePosition.After);
            InstructionSequence sequence = block.AddInstructionSequence(NodePosition.After);

            instructionWriter.AttachInstructionSequence(sequence);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

            // For an instance event the invoke method is an instance method of the declaring type,
            // so the broker's owning object is read through Instance and cast before the other
            // arguments.
            if (!this.targetEvent.IsStatic)
            {
                instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
                instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, this.assets.EventBrokerGetInstanceMethod);
                instructionWriter.EmitInstructionType(OpCodeNumber.Castclass,
                                                      GenericHelper.GetCanonicalGenericInstance(this.targetEvent.DeclaringType));
            }

            
            // ldarg.1 is the handler, because argument 0 here is the broker.
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_1);

            ArgumentsWriter argumentsWriter = ArgumentsWriter.GetArgumentsWriter(new MethodSignature(this.invokeHandlerMethod, 1, 0));
            // Values are read from the arguments parameter, which is loaded with ldarg.2.
            argumentsWriter.SetLoadArgumentsAction((writer=>writer.EmitInstruction(OpCodeNumber.Ldarg_2)), param1.ParameterType);


            LocalVariableSymbol[] byRefParameters = null;
            // The invoke method parameter matching delegate parameter i is at i + 1, because
            // parameter 0 is the handler. For a delegate (object sender, ref int x), i = 1
            // inspects invoke parameter 2, a managed pointer.
            for (int i = 0; i < this.delegateInvokeMethod.ParameterCount; i++)
            {
                ITypeSignature parameterType = canonicalDefaultInvokeHandlerInstance.GetParameterType(i + 1);

                // I we can pass a reference, we do that, otherwise we have to create a tempoarary variable.
                if (!((bool)parameterType.BelongsToClassification(TypeClassifications.ManagedPointer)))
                {
                    argumentsWriter.EmitLoadArgument(i, instructionWriter);
                }
                else if (argumentsWriter.CanLoadArgumentAddress)
                {
                    argumentsWriter.EmitLoadArgumentAddress(i, instructionWriter);
                }
                else
                {
                    // The array is allocated when the first by-ref parameter needs a local.
                    // Entries for the other parameters stay null and are skipped during copy-back.
                    if (byRefParameters == null)
                        byRefParameters = new LocalVariableSymbol[this.delegateInvokeMethod.ParameterCount];

                    LocalVariableSymbol local = this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock.DefineLocalVariable(parameterType, "arg{0}");
                    byRefParameters[i] = local;

                    // The value is copied into the local and the local's address is passed, so
                    // writes by the callee land in the local.
                    argumentsWriter.EmitLoadArgument(i, instructionWriter);
                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, local);
                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, local);

                }
            }

            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, canonicalDefaultInvokeHandlerInstance);

            // A non-void result is converted to object for the object return; a void delegate
            // yields null instead.
            if (!this.delegateHasVoidReturnType)
                instructionWriter.EmitConvertToObject(canonicalDefaultInvokeHandlerInstance.ReturnType);
            else
                instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);


            // In case there are byREf parameters, we have to copy values back from temporary variables.
            if (byRefParameters != null)
            {
                // The call sequence becomes a try block guarded by a finally handler, followed by
                // a block holding the leave target. The finally therefore writes the temporaries
                // back into the Arguments object even when the handler throws.
                InstructionBlock finallyBlock = this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock.AddChildBlock(NodePosition.After);
                block.AddExceptionHandlerFinally(finallyBlock, NodePosition.After);

                InstructionBlock copyBackBlock = this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock.AddChildBlock(NodePosition.After);
                InstructionSequence copyBackBranchTarget = copyBackBlock.AddInstructionSequence(NodePosition.After);

                InstructionSequence copyBackSequence = finallyBlock.AddInstructionSequence(NodePosition.After);

                LocalVariableSymbol resultVariable;
                // The result has to be parked in a local because leave empties the evaluation
                // stack; it is reloaded after the finally.
                if (!this.delegateHasVoidReturnType)
                {
                    resultVariable = this.onHandlerInvokedMethod.MethodBody.RootInstructionBlock.DefineLocalVariable(onHandlerInvokedMethod.ReturnParameter.ParameterType, "returnValue");
                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, resultVariable);
                }
                else
                {
                    resultVariable = null;
                }

                instructionWriter.EmitBranchingInstruction(OpCodeNumber.Leave, copyBackBranchTarget);
                instructionWriter.DetachInstructionSequence();
                instructionWriter.AttachInstructionSequence(copyBackSequence);
                instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                // Each temporary is stored back through the arguments writer. index is copied so
                // that each anonymous delegate captures its own value rather than the shared loop
                // variable.
                for (int i = 0; i < byRefParameters.Length; i++)
                {
                    if (byRefParameters[i] != null)
                    {
                        int index = i;
                        argumentsWriter.EmitStoreByRefArgument(i, instructionWriter, delegate(InstructionWriter writer)
                                                                                     {
                                                                                         writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, byRefParameters[index]);
                                                                                     });
                    }
                }

                instructionWriter.EmitInstruction(OpCodeNumber.Endfinally);
                instructionWriter.DetachInstructionSequence();
                // Execution resumes here after the finally, and the saved result, or null for
                // void, is loaded for the final ret.
                instructionWriter.AttachInstructionSequence(copyBackBranchTarget);
                instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                if (resultVariable != null)
                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, resultVariable);
                else
                    instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);

            }



            // Ends whichever sequence is attached: the call sequence when no temporaries were
            // needed, otherwise the sequence after the finally.
            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();
        }
          

        /// <summary>
        /// Replaces an add or remove accessor with a call to the broker's AddHandler or
        /// RemoveHandler, passing the accessor's own handler argument, and then branches to the
        /// leave target. The accessor's original logic is redirected into the broker's
        /// SubscribeImpl or UnsubscribeImpl. If that method already exists, the pipeline for this
        /// accessor is terminated instead.
        /// </summary>
        private void ImplementBindingSubscribeHandler(MethodBodyTransformationContext context)
        {
            using (InstructionWriter instructionWriter = new InstructionWriter())
            {
                InstructionSequence sequence =
                    context.InstructionBlock.AddInstructionSequence(NodePosition.After);

                instructionWriter.AttachInstructionSequence(sequence);
                instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                MethodMappingWriter mappingWriter = context.MethodMapping.CreateWriter();

                // Get the EventBroker instance.
                if (eventBrokerInstanceField.IsStatic)
                {
                    // A static event's broker is in a static field. Otherwise the accessor's
                    // instance is loaded and cast to the declaring type, and its broker field is
                    // read.
                    instructionWriter.EmitInstructionField(OpCodeNumber.Ldsfld, GenericHelper.GetCanonicalGenericInstance(this.eventBrokerInstanceField));
                }
                else
                {
                    mappingWriter.EmitLoadInstance( true, instructionWriter );
                    instructionWriter.EmitInstructionField(OpCodeNumber.Ldfld, GenericHelper.GetCanonicalGenericInstance(this.eventBrokerInstanceField));
                }

                mappingWriter.EmitLoadArgument( 0, instructionWriter );
                instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, context.MethodSemantic == MethodSemantics.AddOn ? this.assets.EventBrokerAddHandlerMethod : this.assets.EventBrokeRemoveHandlerMethod );

                instructionWriter.EmitBranchingInstruction(OpCodeNumber.Br, context.LeaveBranchTarget);
                instructionWriter.DetachInstructionSequence();


                // The redirection gets no return variable, because the generated SubscribeImpl and
                // UnsubscribeImpl return void.
                RedirectInfo redirectInfo = this.CreateSubscribeMethod(instructionWriter, context.MethodMapping, context.MethodSemantic);
                if (redirectInfo == null)
                    context.TerminatePipeline();
                else
                    context.AddRedirection(redirectInfo.InstructionBlock, redirectInfo.LeaveBranchTarget,
                                        redirectInfo.MethodMapping, null );
            }

        }

        /// <summary>
        /// Adds the nested broker type and its members, registers this instance for every method of
        /// the event and for the invoke method, and makes the invoke method the event's fire
        /// semantic. It finishes by registering the client that creates the broker instance.
        /// </summary>
        public void CreateEventBroker( AspectInfrastructureTask task )
        {
            using (InstructionWriter instructionWriter = new InstructionWriter())
            {
                // The name is made unique among the declaring type's nested types; for an event
                // named Changed, the pattern is <Changed>_Broker{0}, with the placeholder filled
                // by GetUniqueName.
                string fullName =
                    this.targetEvent.DeclaringType.Types.GetUniqueName("<" + targetEvent.Name + ">_Broker{0}");

                this.brokerType = new TypeDefDeclaration();
                this.brokerType.Name = fullName;
                this.brokerType.Attributes = TypeAttributes.Public |
                                             TypeAttributes.NestedPublic |
                                             TypeAttributes.Sealed |
                                             TypeAttributes.BeforeFieldInit;

                this.targetEvent.DeclaringType.Types.Add(this.brokerType);

                // Each generic parameter of the declaring type is cloned with its constraints. The
                // broker's canonical instance can then be closed over the declaring type's own
                // parameters; a broker nested in Foo<T> gets its own T.
                foreach (GenericParameterDeclaration genericParameter in targetEvent.DeclaringType.GenericParameters)
                {
                    GenericParameterDeclaration newGenericParameter = genericParameter.Clone(this.module);
                    this.brokerType.GenericParameters.Add(newGenericParameter);

                    newGenericParameter.Constraints.AddRangeCloned(genericParameter.Constraints, this.module.Cache.IdentityGenericMap);
                }

                this.brokerType.BaseType = this.assets.EventBrokerType;
                // Order matters. The field's type needs brokerType, the invoke method sets
                // delegateHasVoidReturnType for Intercept and OnHandlerInvoked, and
                // OnHandlerInvoked calls the invoke method.
                this.CreateEventBrokenInstanceField();
                this.CreateEventBrokerConstructor(instructionWriter);
                this.CreateInvokeHandlerMethod(instructionWriter);
                this.CreateInterceptMethod(instructionWriter);
                this.CreateOnHandlerInvokedMethods(instructionWriter);

            }


            // Every method attached to the event is registered with this instance as its
            // transformation.
            foreach(MethodSemanticDeclaration methodSemantic in this.targetEvent.Members)
                task.TransformationInstances.Add(methodSemantic.Method, this);
            
            


            task.TransformationInstances.Add(invokeHandlerMethod, this);
            AspectInfrastructureTask.SetEventFireSemantic(targetEvent, invokeHandlerMethod);

            // Static events create their broker in the BeforeFieldInit scope and instance events
            // in the Constructor scope, matching the static or instance broker field.
            task.TypeInitializationManager.RegisterClient(targetEvent.DeclaringType, new InitializationClient(this),
                                                          targetEvent.IsStatic
                                                              ? TypeInitializationClientScopes.BeforeFieldInit
                                                              : TypeInitializationClientScopes.Constructor);

        }



        /// <summary>
        /// Creates the <see cref="eventBrokerInstanceField"/> field.
        /// </summary>
        private void CreateEventBrokenInstanceField()
        {
            // Candidate names are the normalized special name plus "1", then the special name plus
            // 2, 3 and so on, normalized. The loop stops at the first name that no field of the
            // declaring type already has.
            string bareFieldName = DebuggerSpecialNames.GetDeclarationSpecialName(targetEvent.Name + "Broker", null, DebuggerSpecialDeclarationKind.Other);
            string fieldName = Hosting.Platform.Current.NormalizeCilIdentifier(bareFieldName) + "1";

            int counter = 2;
            while (targetEvent.DeclaringType.Fields.GetByName(fieldName) != null)
            {
                fieldName = Hosting.Platform.Current.NormalizeCilIdentifier(bareFieldName + counter.ToString());
                counter++;
            }


            this.eventBrokerInstanceField = new FieldDefDeclaration();
            this.eventBrokerInstanceField.Name = fieldName;
            this.eventBrokerInstanceField.Attributes = FieldAttributes.Private;
            // The field's type is the broker closed over the declaring type's own generic
            // parameters.
            this.eventBrokerInstanceField.FieldType = GenericHelper.GetCanonicalGenericInstance(this.brokerType);
            if (targetEvent.IsStatic)
                this.eventBrokerInstanceField.Attributes |= FieldAttributes.Static;
            
            targetEvent.DeclaringType.Fields.Add(this.eventBrokerInstanceField);
        }

        /// <summary>
        /// Creates the <see cref="eventBrokerConstructor"/> constructor.
        /// </summary>
        private void CreateEventBrokerConstructor(InstructionWriter instructionWriter)
        {
            this.eventBrokerConstructor = new MethodDefDeclaration();
            this.eventBrokerConstructor.Attributes = System.Reflection.MethodAttributes.Family |
                                              System.Reflection.MethodAttributes.FamANDAssem |
                                              System.Reflection.MethodAttributes.HideBySig |
                                              System.Reflection.MethodAttributes.RTSpecialName | 
                                              System.Reflection.MethodAttributes.SpecialName;
            this.eventBrokerConstructor.CallingConvention = CallingConvention.HasThis;
            this.eventBrokerConstructor.Name = ".ctor";
            
            this.brokerType.Methods.Add(this.eventBrokerConstructor);

            this.eventBrokerConstructor.ReturnParameter = ParameterDeclaration.CreateReturnParameter(module.Cache.GetIntrinsic(IntrinsicType.Void));
            // The single object parameter receives the owning instance, or null for a static
            // event, as InitializationClient passes it.
            this.eventBrokerConstructor.Parameters.Add(new ParameterDeclaration(0, "instance",
                                                                               module.Cache.GetIntrinsic(
                                                                                IntrinsicType.Object)));

            this.eventBrokerConstructor.MethodBody = new MethodBodyDeclaration();
            this.eventBrokerConstructor.MethodBody.RootInstructionBlock = this.eventBrokerConstructor.MethodBody.CreateInstructionBlock();
            InstructionSequence sequence =
                this.eventBrokerConstructor.MethodBody.RootInstructionBlock.AddInstructionSequence(null,
                                                                                                  NodePosition.After,
                                                                                                  null);

            instructionWriter.AttachInstructionSequence(sequence);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

            // Forwards this and the instance argument to EventBroker's constructor and returns.
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_1);
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call,
                                                    this.assets.EventBrokerConstructor);
            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();

        }


        /// <summary>
        /// Creates the <see cref="invokeHandlerMethod"/> method.
        /// </summary>
        /// <param name="instructionWriter"></param>
        private void CreateInvokeHandlerMethod(InstructionWriter instructionWriter)
        {
            // Invoke's signature as seen in the delegate type's own generic context; it supplies
            // the return and parameter types of the new method.
            IMethodSignature invokeSignature = this.delegateInvokeMethod.MapGenericArguments(this.delegateInvokeMethod.DeclaringType.GetGenericContext( GenericContextOptions.None ));
            MethodDefDeclaration invokeMethodDefinition = this.delegateInvokeMethod.GetMethodDefinition();

            this.delegateHasVoidReturnType = CodeModel.TypeSignatures.IntrinsicTypeSignature.Is(this.delegateInvokeMethod.ReturnType, IntrinsicType.Void);

            this.invokeHandlerMethod = new MethodDefDeclaration();
            this.invokeHandlerMethod.Attributes = System.Reflection.MethodAttributes.Private | System.Reflection.MethodAttributes.HideBySig;
            this.invokeHandlerMethod.Name = DebuggerSpecialNames.GetDeclarationSpecialName(null, this.targetEvent.Name + ".Invoke", DebuggerSpecialDeclarationKind.Other);

            // Static for static events. Instance events get HasThis, so the declaring object is
            // argument 0 and the handler is argument 1.
            if( this.targetEvent.IsStatic )
                this.invokeHandlerMethod.Attributes |= System.Reflection.MethodAttributes.Static;
            else
                this.invokeHandlerMethod.CallingConvention = CallingConvention.HasThis;

            this.targetEvent.DeclaringType.Methods.Add(this.invokeHandlerMethod);

            this.invokeHandlerMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(invokeSignature.ReturnType);


            ParameterDeclaration parameter = new ParameterDeclaration(0, "handler", this.assets.DelegateType);
            this.invokeHandlerMethod.Parameters.Add(parameter);

            this.invokeHandlerMethod.MethodBody = new MethodBodyDeclaration();
            this.invokeHandlerMethod.MethodBody.RootInstructionBlock = this.invokeHandlerMethod.MethodBody.CreateInstructionBlock();
            InstructionBlock block = this.invokeHandlerMethod.MethodBody.RootInstructionBlock.AddChildBlock(NodePosition.After);
            InstructionSequence sequence = block.AddInstructionSequence(NodePosition.After);


            instructionWriter.AttachInstructionSequence(sequence);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);


            ArgumentsWriter argumentsWriter = ArgumentsWriter.GetArgumentsWriter(invokeSignature);

            argumentsWriter.SetLoadArgumentsAction( ( delegate( InstructionWriter writer )
                                                                  {
                                                                      writer.EmitInstruction( targetEvent.IsStatic ? OpCodeNumber.Ldarg_1 : OpCodeNumber.Ldarg_2 );
                                                                  } ), this.module.Cache.GetType(typeof(Aspects.Arguments))
                );

            // Get the source delegate
            instructionWriter.EmitInstruction( this.targetEvent.IsStatic ? OpCodeNumber.Ldarg_0 : OpCodeNumber.Ldarg_1 );
            // The handler parameter is typed Delegate, so it is cast to the event's delegate type
            // before Invoke is called on it.
            instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, this.targetEvent.EventType);


            // Adds an arguments
            for (int i = 0; i < this.delegateInvokeMethod.ParameterCount; i++)
            {
                // Invoke method parameter i + 1 mirrors delegate parameter i and keeps its name.
                // It is loaded right away as an argument of the Invoke call.
                ITypeSignature parameterType = invokeSignature.GetParameterType(i);
                ParameterDeclaration newParameter = new ParameterDeclaration(i + 1, invokeMethodDefinition.Parameters[i].Name, parameterType);
                this.invokeHandlerMethod.Parameters.Add(newParameter);

                instructionWriter.EmitInstructionParameter(OpCodeNumber.Ldarg, newParameter);
            }


            instructionWriter.DetachInstructionSequence();

            // The callvirt to Invoke and the ret go into a second child block, after the block
            // that loads the handler and arguments.
            InstructionBlock mainBlock = this.invokeHandlerMethod.MethodBody.RootInstructionBlock.AddChildBlock(NodePosition.After);
            InstructionSequence mainSequence = mainBlock.AddInstructionSequence(NodePosition.After);

            instructionWriter.AttachInstructionSequence(mainSequence);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Callvirt, this.delegateInvokeMethod);
            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();
        }


        /// <summary>
        /// Adds SubscribeImpl for add or UnsubscribeImpl for remove to the broker as a virtual
        /// instance method whose body is only ret. It reports the empty first block as the
        /// redirection target and the ret sequence of the second block as its leave target. It
        /// returns null when a method of that name already exists.
        /// </summary>
        private RedirectInfo CreateSubscribeMethod(InstructionWriter instructionWriter, MethodMapping methodMapping, MethodSemantics semantic)
        {
            string methodName = semantic == MethodSemantics.AddOn ? "SubscribeImpl" : "UnsubscribeImpl";

            if (this.brokerType.Methods.GetOneByName(methodName) != null)
            {
                return null;
            }


            MethodDefDeclaration subscribeImplMethod = new MethodDefDeclaration();
            subscribeImplMethod.Attributes = System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.FamANDAssem | System.Reflection.MethodAttributes.HideBySig | System.Reflection.MethodAttributes.Virtual;
            subscribeImplMethod.Name = methodName;
            subscribeImplMethod.CallingConvention = CallingConvention.HasThis;
            this.brokerType.Methods.Add(subscribeImplMethod);

            subscribeImplMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.module.Cache.GetIntrinsic(IntrinsicType.Void));

            subscribeImplMethod.MethodBody = new MethodBodyDeclaration();
            subscribeImplMethod.MethodBody.RootInstructionBlock = subscribeImplMethod.MethodBody.CreateInstructionBlock();
            InstructionBlock implBlock = subscribeImplMethod.MethodBody.RootInstructionBlock.AddChildBlock(NodePosition.After);
            InstructionBlock mainBlock = subscribeImplMethod.MethodBody.RootInstructionBlock.AddChildBlock(NodePosition.After);
            InstructionSequence implSequence = mainBlock.AddInstructionSequence(NodePosition.After);

            

            instructionWriter.AttachInstructionSequence(implSequence);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);
            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();


            RedirectInfo info = new RedirectInfo();
            info.InstructionBlock = implBlock;
            info.LeaveBranchTarget = implSequence;
            info.MethodMapping =
                new EventBrokerMethodMapping(methodMapping, this, semantic);


            return info;
        }
        
        
        /// <summary>
        /// Creates the <see cref="interceptMethod"/> method.
        /// </summary>
        /// <param name="instructionWriter"></param>
        private void CreateInterceptMethod(InstructionWriter instructionWriter)
        {
            // Intercept mirrors the delegate's return and parameter types, mapped through the
            // delegate type's generic context, and keeps the Invoke parameter names. Its body
            // packs its parameters into an Arguments object, passes that object to OnEventFired on
            // the broker, and converts the result back.
            interceptMethod = new MethodDefDeclaration();
            interceptMethod.Attributes = System.Reflection.MethodAttributes.Private | System.Reflection.MethodAttributes.HideBySig;
            interceptMethod.Name = "Intercept";
            interceptMethod.CallingConvention = CallingConvention.HasThis;
            this.brokerType.Methods.Add(interceptMethod);

            interceptMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(this.delegateInvokeMethod.ReturnType.MapGenericArguments(this.delegateInvokeMethod.DeclaringType.GetGenericContext( GenericContextOptions.None )));
            interceptMethod.Parameters.EnsureCapacity(this.delegateInvokeMethod.ParameterCount);

            MethodDefDeclaration invokeMethodDefinition = this.delegateInvokeMethod.GetMethodDefinition();
            for (int i=0; i<this.delegateInvokeMethod.ParameterCount; i++)
                interceptMethod.Parameters.Add(new ParameterDeclaration(i, invokeMethodDefinition.Parameters[i].Name, this.delegateInvokeMethod.GetParameterType(i).MapGenericArguments( this.delegateInvokeMethod.DeclaringType.GetGenericContext( GenericContextOptions.None ) )));

            interceptMethod.MethodBody = new MethodBodyDeclaration();
            interceptMethod.MethodBody.RootInstructionBlock = interceptMethod.MethodBody.CreateInstructionBlock();
            
            InstructionSequence sequence =
                interceptMethod.MethodBody.RootInstructionBlock.AddInstructionSequence(null,
                                                                                                  NodePosition.After,
                                                                                                  null);

            instructionWriter.AttachInstructionSequence(sequence);
            instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);


            // Create the Arguments value
            ArgumentsWriter argumentsWriter = ArgumentsWriter.GetArgumentsWriter(interceptMethod);

            // The mapping describes Intercept's own canonical instance, so the Arguments object is
            // filled from Intercept's parameters.
            argumentsWriter.EmitCreateArguments(new CanonicalMethodMapping(this.aspectInfrastructureTask, GenericHelper.GetCanonicalGenericInstance(this.interceptMethod),
                                                this.interceptMethod.GetGenericContext(GenericContextOptions.None)).CreateWriter(), instructionWriter);

            // The broker (this) is the target of OnEventFired, and the Arguments object is its
            // argument.
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
            argumentsWriter.EmitLoadArguments(instructionWriter);
            instructionWriter.EmitInstructionMethod(OpCodeNumber.Call, assets.EventBrokerOnEventFiredMethod);


            // OnEventFired leaves a value on the stack; a void delegate discards it, and otherwise
            // it is converted to the delegate's return type.
            if (this.delegateHasVoidReturnType)
                instructionWriter.EmitInstruction(OpCodeNumber.Pop);
            else
                instructionWriter.EmitConvertFromObject(interceptMethod.ReturnParameter.ParameterType);

            instructionWriter.EmitInstruction(OpCodeNumber.Ret);
            instructionWriter.DetachInstructionSequence();

        }

        #region IDependencyTransformationInstance Members

        public bool RequiresRuntimeContext( MetadataDeclaration originalTargetElement, MethodSemantics semantic )
        {
            // No runtime context is requested, whatever the target or semantic.
            return false;
        }


        public MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement, MethodSemantics semantic )
        {
            return MethodBodyTransformationOptions.UseBindingType;
        }

        #endregion

        #region IDependencyTransformationItem Members

        bool IAspectDependencyObject.HasEffect(string effect)
        {
            return false;
        }

        /// <summary>
        /// Declares the Event Broker role and an Order dependency with position Before under a
        /// TrueDependencyCondition; IsCommutative below is false.
        /// </summary>
        private static readonly AspectDependency[] staticDependencies = new AspectDependency[]
                                                                       {
                                                                           new ProvideAspectRoleDependency("Event Broker"),
                                                                           new AspectDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, new TrueDependencyCondition())

                                                                       };
        IEnumerable<AspectDependency> IAspectDependencyObject.Dependencies
        {
            get { return staticDependencies; }
        }

        string IAspectDependencyObject.GetDisplayName()
        {
            return "Event Broker";
        }

        bool IAspectDependencyObject.IsCommutative
        {
            get { return false; }
        }

        #endregion
    }
}
