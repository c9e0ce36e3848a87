/*
 * Weaves event interception: the add, remove and raise accessors of a target event are redirected
 * so that each calls a configured aspect advice method. Each accessor's original body is moved
 * into a generated method on a per-event binding type. The advice receives an interception-args
 * object built around that binding, so it can invoke the original behaviour through it.
 * EventInterceptionTransformation holds the advice references and per-accessor optimization flags.
 * Its nested instance class emits the call site and the binding methods. A nested method mapping
 * lets moved code read the handler, arguments and advice args from the binding method's
 * parameters.
 */
using System;
using PostSharp.Sdk.Abstractions;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.EventHandlers;
using PostSharp.Sdk.AspectWeaver.Transformations.AspectEventArgs;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using System.Text;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;
using PostSharp.Aspects.Internals;
using MethodAttributes = System.Reflection.MethodAttributes;
using MethodImplAttributes = System.Reflection.MethodImplAttributes;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Transformation shared by all targets of one aspect weaver; per-event work happens in the
    /// instances returned by CreateInstance.
    /// </summary>
    internal class EventInterceptionTransformation : InterceptionTransformation
    {

        /// <summary>
        /// Each accessor kind (add, remove, fire) has an advice method reference and its own
        /// optimization flags; the flags decide whether that accessor is intercepted at all.
        /// </summary>
        private readonly GenericMethodReference addHandler;
        private readonly EventInterceptionAdviceOptimizations addAdviceOpt;
        private readonly GenericMethodReference removeHandler;
        private readonly EventInterceptionAdviceOptimizations removeAdviceOpt;
        private readonly GenericMethodReference fireHandler;
        private readonly EventInterceptionAdviceOptimizations fireAdviceOpt;
        private readonly Assets assets;
        private readonly EventInterceptionAdviceArgsBuilder adviceArgsBuilder;


        /// <summary>
        /// Stores the three advice/flag pairs and the module-wide assets, and declares the effects
        /// this transformation has on woven code.
        /// </summary>
        public EventInterceptionTransformation(AspectWeaver aspectWeaver, string displayName, GenericMethodReference addHandler, EventInterceptionAdviceOptimizations addAdviceOpt,
            GenericMethodReference removeHandler, EventInterceptionAdviceOptimizations removeAdviceOpt, GenericMethodReference fireHandler, EventInterceptionAdviceOptimizations fireAdviceOpt)
            : base(aspectWeaver)
        {
            ModuleDeclaration module = AspectInfrastructureTask.Project.Module;
            // Assets are resolved once per module through the module cache, so every
            // transformation in the same module shares one Assets instance.
            this.assets = module.Cache.GetItem(() => new Assets(module));

            this.fireAdviceOpt = fireAdviceOpt;
            this.fireHandler = fireHandler;
            this.removeAdviceOpt = removeAdviceOpt;
            this.removeHandler = removeHandler;
            this.addAdviceOpt = addAdviceOpt;
            this.addHandler = addHandler;
            // One args builder is created per transformation and reused by every instance and
            // every accessor it weaves.
            this.adviceArgsBuilder = new EventInterceptionAdviceArgsBuilder(this.AspectWeaverTask);

            // The effects are declared here because intercepting an accessor both runs custom code
            // and changes its control flow.
            this.Effects.Add("Custom");
            this.Effects.Add("ChangeControlFlow");
        }


        /// <summary>
        /// Binds this transformation to a single event; the returned instance carries the event for
        /// all later option and implementation calls.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance, EventDeclaration targetEvent)
        {
            return new EventInterceptionTransformationInstance(this, aspectWeaverInstance, targetEvent);
        }

        /// <summary>
        /// Builds a label listing the advice methods that actually run. A semantic of zero stands
        /// for all three accessor kinds. Example: if only the add flags contain NoOperation, a call
        /// with zero yields the remove and fire advice names separated by ", ". If every selected
        /// accessor is NoOperation, the result is just the prefix with its trailing space.
        /// </summary>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Intercepted by advice ");
            bool comma = false;

            if (semantic == 0 || semantic == MethodSemantics.AddOn)
                AddHandlerDisplayName(sb, this.addAdviceOpt, this.addHandler, ref comma);
            if (semantic == 0 || semantic == MethodSemantics.RemoveOn)
                AddHandlerDisplayName(sb, this.removeAdviceOpt, this.removeHandler, ref comma);
            if (semantic == 0 || semantic == MethodSemantics.Fire)
                AddHandlerDisplayName(sb, this.fireAdviceOpt, this.fireHandler, ref comma);

            return sb.ToString();
        }

        /// <summary>
        /// Appends one advice method name unless its flags contain NoOperation. The ref flag
        /// inserts ", " before every name except the first one written.
        /// </summary>
        private static void AddHandlerDisplayName(StringBuilder stringBuilder, EventInterceptionAdviceOptimizations opt, GenericMethodReference method, ref bool comma)
        {
            if ((opt & EventInterceptionAdviceOptimizations.NoOperation) == 0)
            {
                if (comma)
                    stringBuilder.Append(", ");
                else
                    comma = true;
                stringBuilder.Append(method.Method.Name);
            }
        }


        /// <summary>
        /// Per-event weaving state. The constructor registers the event with the event broker, and
        /// Implement runs once for each accessor semantic of the event.
        /// </summary>
        private class EventInterceptionTransformationInstance : InterceptionTransformationInstance
        {
            private readonly EventInterceptionTransformation parent;
            private readonly EventDeclaration targetEvent;

            public EventInterceptionTransformationInstance(EventInterceptionTransformation parent, AspectWeaverInstance aspectWeaverInstance, EventDeclaration targetEvent) : base(parent, aspectWeaverInstance)
            {
                this.parent = parent;
                this.targetEvent = targetEvent;
                // Enabling the broker happens in the constructor, so it is done once per
                // intercepted event, before any accessor body is transformed.
                EventBrokerTransformationInstance.EnableEventBroker(this.parent.AspectInfrastructureTask, targetEvent, this);
            }

            /// <summary>
            /// Every accessor uses a binding type. Only add, remove and fire are valid semantics;
            /// any other value throws.
            /// </summary>
            public override MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                MethodBodyTransformationOptions options = MethodBodyTransformationOptions.UseBindingType;

                EventInterceptionAdviceOptimizations noOperationFlag;

                // Determine flag depending on semantic.
                switch (semantic)
                {
                    case MethodSemantics.AddOn:
                        noOperationFlag = this.parent.addAdviceOpt;
                        break;
                    case MethodSemantics.RemoveOn:
                        noOperationFlag = this.parent.removeAdviceOpt;
                        break;
                    case MethodSemantics.Fire:
                        noOperationFlag = this.parent.fireAdviceOpt;
                        break;
                    default:
                        throw ExceptionHelper.CreateInvalidEnumerationValueException(semantic, "semantic");
                }

                // A NoOperation accessor asks for CreateBranch in addition to the binding type,
                // and Implement then adds an empty redirection for it.
                if ((noOperationFlag & EventInterceptionAdviceOptimizations.NoOperation) != 0)
                    options |= MethodBodyTransformationOptions.CreateBranch;


                return options;
            }

            /// <summary>
            /// Emits the intercepted body of one accessor. It first creates or reuses the binding
            /// type and ensures the binding method for this semantic exists. Unless the accessor is
            /// NoOperation, it then writes code that builds the advice args and calls the advice
            /// method. A try/finally is added when by-ref arguments must be copied back or the args
            /// binding must be restored.
            /// </summary>
            public override void Implement(MethodBodyTransformationContext context)
            {
                using (InstructionWriter mainWriter = new InstructionWriter())
                {
                    // Create or reuse binding type.
                    BindingTypeInfo bindingTypeInfo = (BindingTypeInfo)context.TransversalState[this];
                    // The binding type is stored in the context's transversal state keyed by this
                    // instance, so the add, remove and fire passes for the same event share one
                    // binding type.
                    if (bindingTypeInfo == null)
                    {
                        bindingTypeInfo = this.CreateBindingType(
                            context,
                            this.targetEvent.Name,
                            this.parent.assets.EventBindingConstructor,
                            GenericMap.Empty
                            );
                        context.TransversalState[this] = bindingTypeInfo;
                    }

                    MethodMapping originalMethodMapping = context.MethodMapping;

                    IMethod handler;
                    EventInterceptionAdviceOptimizations options;
                    string adviceCategoryName;

                    // The category name doubles as the binding method's name. Example: an add
                    // accessor creates or looks up the method "AddHandler" on the binding type.
                    switch (context.MethodSemantic)
                    {
                        case MethodSemantics.AddOn:
                            handler = this.parent.addHandler != null ? this.parent.addHandler.GetInstance(this.AspectWeaverInstance.AspectType) : null;
                            options = this.parent.addAdviceOpt;
                            adviceCategoryName = "AddHandler";
                            break;
                        case MethodSemantics.RemoveOn:
                            handler = this.parent.removeHandler != null ? this.parent.removeHandler.GetInstance(this.AspectWeaverInstance.AspectType) : null;
                            options = this.parent.removeAdviceOpt;
                            adviceCategoryName = "RemoveHandler";
                            break;
                        case MethodSemantics.Fire:
                            handler = this.parent.fireHandler != null ? this.parent.fireHandler.GetInstance(this.AspectWeaverInstance.AspectType) : null;
                            options = this.parent.fireAdviceOpt;
                            adviceCategoryName = "InvokeHandler";
                            break;
                        default:
                            throw ExceptionHelper.CreateInvalidEnumerationValueException(context.MethodMapping, "context.MethodSemantic");
                    }

                    // When the original mapping already exposes event advice args, this weaving
                    // sits inside another interception. The binding those args hold is then
                    // swapped and must be restored in the finally block.
                    bool delayedArgs = originalMethodMapping.AvailableContextItems.Contains(MethodMappingContextItem.EventInterceptionAdviceArgs);


                    // Binding handler method
                    #region binding handler */
                    IMethod getArgsFinalizedMethod = this.parent.assets.EventInterceptionArgsConstructor;

                    // This runs before mainWriter is attached to the new body, because
                    // ImplementBindingHandler borrows the same writer to emit the binding method's
                    // epilogue and detaches it afterwards.
                    RedirectInfo bindingHandler = this.ImplementBindingHandler(bindingTypeInfo, context.MethodSemantic, adviceCategoryName, mainWriter, originalMethodMapping);

                    // The redirection makes the remaining pipeline write the original accessor
                    // body into the binding method's block. Its leave target and return variable
                    // come from the epilogue emitted there.
                    if (bindingHandler != null)
                    {
                        MethodBodyTransformationRedirection bindingHandlerRedirection = new MethodBodyTransformationRedirection( bindingHandler.InstructionBlock, bindingHandler.LeaveBranchTarget, bindingHandler.MethodMapping, bindingHandler.ReturnVariable);
                        context.AddRedirection(bindingHandlerRedirection);
                    }

                    #endregion

                    // A NoOperation accessor gets its binding method but no advice call. The empty
                    // redirection lets the original body continue in place, and nothing further is
                    // emitted.
                    if ((options & EventInterceptionAdviceOptimizations.NoOperation) != 0)
                    {
                        context.AddRedirection(new MethodBodyTransformationRedirection());
                        return;
                    }

                    // A null binding handler means the binding type already had a method of this
                    // name, so no redirection target exists and the pipeline is ended here.
                    if (bindingHandler == null)
                    {
                        context.TerminatePipeline();
                    }

                    // Symbol join point.
                    if (context.MustAddSymJoinPoint)
                        this.AddSymJoinPoint(context.MethodSemantic == MethodSemantics.Fire ? (MetadataDeclaration)this.targetEvent : context.OriginalTargetElement,
                            context.MethodSemantic, context.Ordinal);


                    #region Args variable initialization
                    InstructionBlock newBlock, finallyBlock, leaveBlock;
                    // Both cases need cleanup after the advice call: copying by-ref arguments
                    // back, or putting the previous binding back into the args object. Either one
                    // wraps the call in a try/finally, with a separate block as the leave target.
                    if (delayedArgs || originalMethodMapping.MethodMappingInformation.HasByRefParameter)
                    {
                        newBlock = context.InstructionBlock.AddChildBlock();
                        finallyBlock = context.InstructionBlock.AddChildBlock();
                        leaveBlock = context.InstructionBlock.AddChildBlock();

                        newBlock.AddExceptionHandlerFinally(finallyBlock);
                    }
                    else
                    {
                        newBlock = context.InstructionBlock.AddChildBlock();
                        finallyBlock = null;
                        leaveBlock = null;
                    }


                    newBlock.MethodBody.MaxStack = -1;
                    newBlock.MethodBody.InitLocalVariables = true;

                    InstructionSequence newSequence = newBlock.AddInstructionSequence();
                    mainWriter.AttachInstructionSequence(newSequence);

                    MethodMappingWriter methodMappingWriter = originalMethodMapping.CreateWriter();
                    LocalVariableSymbol argsLocalVariable = null;

                    // Receives the binding that the args object held before this call. The finally
                    // block writes it back when delayedArgs is set.
                    LocalVariableSymbol oldBindingLocalVariable = context.InstructionBlock.DefineLocalVariable(this.parent.assets.EventBindingType, DebuggerSpecialNames.GetVariableSpecialName("oldBinding", DebuggerSpecialVariableKind.ShortLived));

                    LocalVariableSymbol handlerVariable =
                        context.InstructionBlock.DefineLocalVariable(this.parent.assets.DelegateType,
                                                                     DebuggerSpecialNames.GetVariableSpecialName("handler", DebuggerSpecialVariableKind.ShortLived));

                    // The delegate passed to the accessor comes from the enclosing mapping's
                    // Handler context item when it offers one, and from argument 0 of the mapping
                    // otherwise.
                    if (originalMethodMapping.AvailableContextItems.Contains(MethodMappingContextItem.Handler))
                        methodMappingWriter.EmitStoreContextItemIntoLocal(MethodMappingContextItem.Handler, mainWriter, handlerVariable);
                    else
                    {
                        methodMappingWriter.EmitLoadArgument(0, mainWriter);
                        mainWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, handlerVariable);
                    }


                    ArgumentsWriter argumentsWriter = ArgumentsWriter.GetArgumentsWriter(originalMethodMapping.MethodSignature, 1, 0);



                    // The binding type's singleton field is instantiated with this method's
                    // generic map, so generic declaring types refer to the matching closed
                    // binding.
                    IField singletonField = bindingTypeInfo.SingletonField.GetGenericInstance(originalMethodMapping.GenericMap);

                    EventInterceptionAdviceArgsBuilder argsBuilder =  this.parent.adviceArgsBuilder;

                    // Fills argsLocalVariable with the advice args for this call. The args are
                    // bound to the binding singleton and the enclosing instance, and the callback
                    // supplies the handler delegate when the builder needs it. Passing
                    // PropertyInaccessible as false leaves out the property-dependent part of the
                    // args.
                    argsBuilder.EmitStoreAdviceArgsToLocal(this.AspectWeaverInstance, mainWriter,
                        argumentsWriter, methodMappingWriter, bindingHandler != null ? bindingHandler.MethodMapping : null, (options & EventInterceptionAdviceOptimizations.PropertyInaccessible) == 0,
                        (MetadataDeclaration)targetEvent, targetEvent.DeclaringType.GetGenericInstance(context.MethodMapping.GenericMap), ref argsLocalVariable, oldBindingLocalVariable, getArgsFinalizedMethod,
                        parent.assets.EventInterceptionArgsTypedBindingField, singletonField, delegate(InstructionWriter writer)
                                                                                                                   {
                                                                                                                       writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, handlerVariable);
                                                                                                                   });

                    // The advice is an instance method of the aspect, so the aspect runtime
                    // instance is pushed first and the args object second, matching its single
                    // parameter.
                    this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(mainWriter, methodMappingWriter);

                    mainWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, argsLocalVariable);


                    ExceptionHelper.AssumeNotNull(handler);
                    // A sealed handler is called directly; any other handler is called virtually
                    // so aspect subclasses that override it are dispatched.
                    mainWriter.EmitInstructionMethod(handler.IsSealed ? OpCodeNumber.Call : OpCodeNumber.Callvirt, handler);







                    // Emit finally branch - to change the binding back.
                    if (finallyBlock != null)
                    {
                        // Leaving the try region must go through leave rather than a plain branch,
                        // targeting the sequence opened in the leave block.
                        mainWriter.EmitBranchingInstruction(OpCodeNumber.Leave, leaveBlock.AddInstructionSequence());
                        mainWriter.DetachInstructionSequence();

                        InstructionSequence finallySequence = finallyBlock.AddInstructionSequence();
                        mainWriter.AttachInstructionSequence(finallySequence);
                        // After the advice returns, values the advice may have changed are written
                        // back into the method's by-ref parameters.
                        if (originalMethodMapping.MethodMappingInformation.HasByRefParameter)
                            argumentsWriter.EmitStoreByRefArguments(methodMappingWriter, mainWriter);

                        // Stores the saved binding back into the args object's TypedBinding field,
                        // undoing the swap made when the args were built for this nested call.
                        if (delayedArgs)
                        {
                            mainWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, argsLocalVariable);
                            mainWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, oldBindingLocalVariable);
                            mainWriter.EmitInstructionField(OpCodeNumber.Stfld, this.parent.assets.EventInterceptionArgsTypedBindingField);
                        }

                        mainWriter.EmitInstruction(OpCodeNumber.Endfinally);
                    }
                    #endregion

                    // Detaching here leaves mainWriter free before it is disposed at the end of
                    // the using block.
                    mainWriter.DetachInstructionSequence();
                }
            }
            #region helper methods

            /// <summary>
            /// Adds the binding method for one accessor kind to the binding type and returns where
            /// the original body should be redirected. If a method with that name already exists,
            /// it returns null and adds nothing. The method's parameter list depends on the
            /// semantic, and so does its return type: object for fire, void otherwise.
            /// </summary>
            private RedirectInfo ImplementBindingHandler(BindingTypeInfo bindingTypeInfo, MethodSemantics semantic, string methodName, InstructionWriter instructionWriter, MethodMapping methodMapping)
            {
                TypeDefDeclaration implType = bindingTypeInfo.Type;

                // The lookup is by name only, so the first pass for a given semantic creates the
                // method and later passes reuse it.
                if (implType.Methods.GetOneByName(methodName) != null)
                    return null;

                ModuleDeclaration module = implType.Module;

                // The method is a virtual instance method, with HasThis because it is called on
                // the binding singleton.
                MethodDefDeclaration method = new MethodDefDeclaration
                                                  {
                                                      Attributes =
                                                          MethodAttributes.FamANDAssem | MethodAttributes.Family |
                                                          MethodAttributes.Virtual | MethodAttributes.HideBySig,
                                                      Name = methodName,
                                                      CallingConvention = CallingConvention.HasThis
                                                  };
                implType.Methods.Add(method);
                // The counter keeps parameter positions consecutive while the fire-only parameter
                // is inserted in the middle of the list.
                int parameterSequence = 0;
                ParameterDeclaration paramInstance = new ParameterDeclaration(parameterSequence, "instance",
                                                                              new PointerTypeSignature(module.Cache.GetIntrinsic(IntrinsicType.Object), true));
                method.Parameters.Add(paramInstance);
                parameterSequence++;

                ParameterDeclaration paramHandler = new ParameterDeclaration(parameterSequence, "handler", this.parent.assets.DelegateType);
                method.Parameters.Add(paramHandler);
                parameterSequence++;

                ArgumentsWriter argumentsWriter;
                IMethodSignature handlerSignature;

                // Only the fire binding receives the invocation arguments and returns a value. Add
                // and remove bindings take just the delegate and the advice args.
                if (semantic == MethodSemantics.Fire)
                {
                    method.ReturnParameter = ParameterDeclaration.CreateReturnParameter(module.Cache.GetIntrinsic(IntrinsicType.Object));
                    ParameterDeclaration paramArgs = new ParameterDeclaration(parameterSequence, "arguments", module.Cache.GetType(typeof(Arguments)));
                    method.Parameters.Add(paramArgs);
                    parameterSequence++;

                    // The handler signature is built from the accessor signature with offsets 1
                    // and 0, then mapped into the binding type's generic parameters. The moved
                    // body therefore sees types in the binding's own generic context.
                    handlerSignature =
                        new MethodSignature(methodMapping.MethodSignature, 1, 0).MapGenericArguments(
                            bindingTypeInfo.CurrentToBindingGenericMap);

                    argumentsWriter = ArgumentsWriter.GetArgumentsWriter(handlerSignature);

                    // Each argument the fire body reads is loaded from the Arguments parameter
                    // rather than from its own method parameter.
                    argumentsWriter.SetLoadArgumentsAction(
                        delegate(InstructionWriter writer)
                        {
                            writer.EmitInstructionParameter(OpCodeNumber.Ldarg, paramArgs);
                        },
                        paramArgs.ParameterType
                        );
                }
                else
                {

                    method.ReturnParameter = ParameterDeclaration.CreateReturnParameter(module.Cache.GetIntrinsic(IntrinsicType.Void));
                    argumentsWriter = ArgumentsWriter.GetZeroArgumentsWriter(module);
                    handlerSignature = null;
                }

                // Advice args always come last. Counting the implicit this as argument 0, they sit
                // at argument 3 for add and remove and at argument 4 for fire.
                // EventBindingMethodMapping.Writer depends on exactly these indices.
                ParameterDeclaration paramAspectTag = new ParameterDeclaration(parameterSequence, "aspectArgs",
                                                                               module.Cache.GetIntrinsic(
                                                                                   IntrinsicType.Object));
                method.Parameters.Add(paramAspectTag);




                method.MethodBody = new MethodBodyDeclaration();
                method.MethodBody.RootInstructionBlock = method.MethodBody.CreateInstructionBlock();


                // The event type is mapped with the accessor's generic map so the handler
                // parameter can be cast to the concrete delegate type inside the binding method.
                MethodMapping bindingMethodMapping = new EventBindingMethodMapping(methodMapping, null, argumentsWriter, this.parent.assets, targetEvent.EventType.MapGenericArguments(methodMapping.GenericMap), semantic);

                // The first child block receives the redirected original body. The second block
                // holds the shared exit sequence that the body leaves to.
                InstructionBlock block = method.MethodBody.RootInstructionBlock.AddChildBlock();
                InstructionBlock leaveBlock = method.MethodBody.RootInstructionBlock.AddChildBlock();
                InstructionSequence leaveSequence = leaveBlock.AddInstructionSequence();
                // The exit sequence is written with the caller's writer, which must not be
                // attached to any other sequence at this point.
                instructionWriter.AttachInstructionSequence(leaveSequence);

                LocalVariableSymbol retLocalVariable = null;

                if (semantic == MethodSemantics.Fire)
                {
                    // The return value is decided by the delegate's Invoke signature. A non-void
                    // Invoke stores its result in a local that the epilogue converts to object; a
                    // void Invoke makes the fire binding return null.
                    if (!this.targetEvent.EventType.GetTypeDefinition().Methods.GetOneByName("Invoke").ReturnParameter.ParameterType.Is(IntrinsicType.Void))
                    {
                        ExceptionHelper.AssumeNotNull(handlerSignature);

                        retLocalVariable = method.MethodBody.RootInstructionBlock.DefineLocalVariable(handlerSignature.ReturnType, DebuggerSpecialNames.ReturnValueVariableName);

                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, retLocalVariable);
                        instructionWriter.EmitConvertToObject(handlerSignature.ReturnType);
                    }
                    else
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                }

                // Add and remove bindings only need this ret, since they return void.
                instructionWriter.EmitInstruction(OpCodeNumber.Ret);

                instructionWriter.DetachInstructionSequence();

                // The return local is null unless a fire binding returns a value; the redirection
                // then has no return variable to fill.
                return new RedirectInfo(block, leaveSequence, bindingMethodMapping, retLocalVariable);
            }







            #endregion




            /// <summary>
            /// Maps the logical arguments of the moved accessor body onto the binding method's
            /// parameters. It also exposes the event advice args and EventInfo as context items,
            /// both read from the aspectArgs parameter.
            /// </summary>
            private class EventBindingMethodMapping : InterceptionMethodMapping
            {
                private readonly ITypeSignature eventType;
                private readonly Assets assets;
                private readonly MethodSemantics semantic;

                public EventBindingMethodMapping(MethodMapping baseMethodMapping, GenericMap? reverseGenericMap, ArgumentsWriter argumentsWriter, Assets assets, ITypeSignature eventType, MethodSemantics semantic)
                    : base(
                    baseMethodMapping, reverseGenericMap, argumentsWriter,
#pragma warning disable 618
                    MethodMappingContextItem.EventInterceptionAdviceArgs, MethodMappingContextItem.EventInfo,
#pragma warning restore 618
                    assets.EventInterceptionArgsImplType, assets.EventInterceptionArgsGetEventMethod, assets.EventInfoType)
                {
                    this.eventType = eventType;
                    this.semantic = semantic;
                    this.assets = assets;
                }

                /// <summary>
                /// Each writer reads the semantic, event type and assets from this mapping.
                /// </summary>
                public override MethodMappingWriter CreateWriter()
                {
                    return new Writer(this);
                }

                private class Writer : InterceptionMethodMapping.Writer
                {
                    private readonly EventBindingMethodMapping parent;

                    public Writer(EventBindingMethodMapping parent)
                        : base(parent)
                    {
                        this.parent = parent;
                    }

                    /// <summary>
                    /// Logical argument 0 is the handler delegate at argument 2, cast from Delegate
                    /// to the event's delegate type. Other indices exist only for fire and are
                    /// shifted by one before going to the arguments writer. Example: index 1
                    /// becomes position 0 in the Arguments object.
                    /// </summary>
                    public override void EmitLoadArgument(int index, InstructionWriter instructionWriter)
                    {
                        if (index == 0)
                        {
                            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_2);

                            instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, this.parent.eventType);
                        }
                        else
                        {
                            // Add and remove bodies have no arguments besides the delegate, so any
                            // other index is rejected.
                            if (this.parent.semantic != MethodSemantics.Fire)
                                throw new ArgumentOutOfRangeException("index");

                            this.parent.ArgumentsWriter.EmitLoadArgument(index - 1, instructionWriter);
                        }
                    }

                    /// <summary>
                    /// Arguments in the binding method come from an Arguments object or from fixed
                    /// parameters, so no by-ref store is offered through this mapping.
                    /// </summary>
                    public override void EmitStoreByRefArgument(int index, Action<InstructionWriter> getValueAction, InstructionWriter instructionWriter)
                    {
                        throw new NotSupportedException();
                    }

                    /// <summary>
                    /// Both supported context items start from the aspectArgs parameter cast to the
                    /// args implementation type. EventInfo then reads the event from it. Neither
                    /// value is treated as possibly null.
                    /// </summary>
                    public override void EmitStoreContextItemIntoLocal(MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter, ref LocalVariableSymbol local, out bool mayBeNull)
                    {
                        // A caller-supplied local is reused. Otherwise the advice-args item gets a
                        // local from the base class, and EventInfo gets a short-lived local of
                        // type EventInfo.
                        if (local == null)
                            local = methodMappingContextItem == MethodMappingContextItem.EventInterceptionAdviceArgs
                                        ? this.CreateContextItemLocal(methodMappingContextItem, instructionWriter)
                                        : instructionWriter.MethodBody.RootInstructionBlock.DefineLocalVariable(this.parent.assets.EventInfoType,
                                            DebuggerSpecialNames.GetVariableSpecialName("eventInfo", DebuggerSpecialVariableKind.ShortLived));

                        if (methodMappingContextItem == MethodMappingContextItem.EventInterceptionAdviceArgs)
                        {
                              // The index selects the aspectArgs parameter: 4 when the Arguments
                              // parameter precedes it in a fire binding, 3 otherwise.
                              instructionWriter.EmitInstructionByte(
                            OpCodeNumber.Ldarg_S, this.parent.semantic == MethodSemantics.Fire ? (byte) 4 : (byte) 3);

                            instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, this.parent.assets.EventInterceptionArgsImplType);
                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, local);
                            mayBeNull = false;
#pragma warning disable 618
                        } else if ( methodMappingContextItem == MethodMappingContextItem.EventInfo) {
#pragma warning restore 618
                             // EventInfo is read through the same advice-args object as
                             // EventInterceptionAdviceArgs, so the same argument index and cast
                             // apply; the event is then taken from it through get_Event.
                             instructionWriter.EmitInstructionByte(
                            OpCodeNumber.Ldarg_S, this.parent.semantic == MethodSemantics.Fire ? (byte) 4 : (byte) 3);

                            instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, this.parent.assets.EventInterceptionArgsImplType);
                            instructionWriter.EmitInstructionMethod(OpCodeNumber.Callvirt, this.parent.assets.EventInterceptionArgsGetEventMethod);
                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, local);
                            mayBeNull = false;
                        }
                        else
                        {

                            // Only the two context items declared in the constructor can be
                            // requested.
                            throw new ArgumentOutOfRangeException("methodMappingContextItem");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves, once per module, the runtime types, constructors, fields and methods that the
        /// emitted code refers to.
        /// </summary>
        private class Assets
        {
            public readonly IType EventInfoType;
            public readonly IGenericMethodDefinition EventBindingConstructor;
            public readonly IType EventBindingType;
            public readonly IMethod EventInterceptionArgsConstructor;
            public readonly IField EventInterceptionArgsTypedBindingField;
            public readonly IMethod EventInterceptionArgsGetEventMethod;
            public readonly ITypeSignature DelegateType;
            public readonly ITypeSignature EventInterceptionArgsImplType;



            /// <summary>
            /// Each member is looked up through the module, so the references belong to the module
            /// being woven.
            /// </summary>
            public Assets(ModuleDeclaration module)
            {
                this.EventInfoType = (IType) module.Cache.GetType(typeof(System.Reflection.EventInfo));

                this.EventBindingType = (IType) module.FindType(typeof(EventBinding));
                this.EventBindingConstructor = module.FindMethod(this.EventBindingType, ".ctor");
                this.EventInterceptionArgsImplType = module.FindType(typeof(EventInterceptionArgsImpl));
                this.EventInterceptionArgsConstructor = module.FindMethod(this.EventInterceptionArgsImplType, ".ctor");
                this.EventInterceptionArgsTypedBindingField = module.FindField(this.EventInterceptionArgsImplType, "TypedBinding");
                this.EventInterceptionArgsGetEventMethod = module.FindMethod(module.FindType(typeof(EventInterceptionArgs)), "get_Event");

                // Delegate is looked up by assembly-qualified name, and serves as the parameter
                // and local type for handlers before they are cast to the event's delegate type.
                this.DelegateType = module.FindType("System.Delegate, mscorlib", BindingOptions.Default);


            }
        }
    }

}
