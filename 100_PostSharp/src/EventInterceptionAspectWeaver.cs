/*
 * Weaves event interception into event accessors: for each add, remove or fire accessor it emits
 * code that builds an advice-args object, calls the aspect's matching advice method, and copies
 * back any return value. The weaver holds the three advice method references with their
 * optimization flags, and InterceptionTransformation does the per-event work in Implement. The
 * first accessor handled by a transformation creates a handler context and stores it in the
 * transversal state, so the other accessors reuse it. ImplementAdvice adds one trampoline method
 * per advice name to that context's type, HandlerMethodMapping maps argument loads inside the
 * trampoline onto its parameters, and EventAssets resolves the runtime types, fields and methods
 * that the emitted IL refers to.
 */
using System;
using System.Text;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;

/// <summary>
/// Aspect weaver for event interception; it keeps per-accessor advice settings and creates one
/// InterceptionTransformation per intercepted event.
/// </summary>
internal class EventInterceptionAspectWeaver : AspectWeaverTaskBase
{
    /// <summary>
    /// Advice for the add accessor; Implement reads it through a null-conditional call, so a null
    /// reference gives a null advice method.
    /// </summary>
    private readonly GenericMethodReference addHandler;

    /// <summary>
    /// Flags for the add advice: AdviceMethodEmpty skips the advice call and hides the name from
    /// GetDisplayName, while IgnoreArguments and IgnoreValue switch off parts of the args frame.
    /// </summary>
    private readonly EventInterceptionAdviceOptimizations addAdviceOpt;

    private readonly GenericMethodReference removeHandler;

    private readonly EventInterceptionAdviceOptimizations removeAdviceOpt;

    private readonly GenericMethodReference fireHandler;

    private readonly EventInterceptionAdviceOptimizations fireAdviceOpt;

    /// <summary>
    /// Resolved runtime types, fields and methods used by every transformation this weaver creates.
    /// </summary>
    private readonly EventAssets adviceAssets;

    /// <summary>
    /// Emits the code that fills the advice-args local before the advice call.
    /// </summary>
    private readonly EventInterceptionAdviceArgsBuilder argsBuilder;

    public EventInterceptionAspectWeaver(
        AspectWeaver aspectWeaver,
        GenericMethodReference addHandler,
        EventInterceptionAdviceOptimizations addAdviceOpt,
        GenericMethodReference removeHandler,
        EventInterceptionAdviceOptimizations removeAdviceOpt,
        GenericMethodReference fireHandler,
        EventInterceptionAdviceOptimizations fireAdviceOpt)
        : base(aspectWeaver)
    {
        // The assets are fetched from the module cache, and the lambda builds an EventAssets for
        // this module when the cache supplies none.
        var module = this.AspectInfrastructureTask.Project.Module;
        this.adviceAssets = module.Cache.GetItem(
           () => new EventAssets(module));

        this.fireAdviceOpt = fireAdviceOpt;
        this.fireHandler = fireHandler;
        this.removeAdviceOpt = removeAdviceOpt;
        this.removeHandler = removeHandler;
        this.addAdviceOpt = addAdviceOpt;
        this.addHandler = addHandler;

        this.argsBuilder = new EventInterceptionAdviceArgsBuilder(this.AspectWeaverTask);
        // Declares the effects of this weaver: custom behavior and a change of control flow in the
        // woven accessors.
        this.Effects.Add("Custom");
        this.Effects.Add("ChangeControlFlow");
    }

    /// <summary>
    /// Uses the same weaving symbol attributes for the adder, remover and invoker join points.
    /// </summary>
    public AspectWeaverTransformationInstance CreateTransformation(AspectWeaverInstance context, PostSharp.Sdk.CodeModel.EventDeclaration targetEvent)
    {
        var attr = context.GetWeavingSymbolAttributes();
        return new InterceptionTransformation(this, context, targetEvent, attr, attr, attr);
    }

    /// <summary>
    /// Variant that lets the caller give separate symbol attributes for each of the three
    /// accessors.
    /// </summary>
    public AspectWeaverTransformationInstance CreateTransformation(
        AspectWeaverInstance weaverInstance,
        PostSharp.Sdk.CodeModel.EventDeclaration targetEvent,
        SymJoinPointAttributes adderSymAttributes,
        SymJoinPointAttributes removerSymAttributes,
        SymJoinPointAttributes invokerSymAttributes)
    {
        return new InterceptionTransformation(
            this,
            weaverInstance,
            targetEvent,
            adderSymAttributes,
            removerSymAttributes,
            invokerSymAttributes);
    }

    /// <summary>
    /// Builds a label naming the advice methods that really run; a semantic of 0 selects all three
    /// accessors. Example: add and fire advices non-empty, remove empty, semantic 0 gives
    /// "Intercepted by advice " followed by the add name, a comma, and the fire name. If every
    /// selected advice is empty, the label ends with the trailing space after "advice".
    /// </summary>
    public override string GetDisplayName(MethodSemantics semantic)
    {
        var label = new StringBuilder();
        label.Append("Intercepted by advice ");

        // Becomes true once a name has been written; from then on each further name is preceded by
        // ", ".
        var first = false;

        if (semantic == 0 || semantic == MethodSemantics.AddOn)
        {
            AddDisplayName(label, this.addAdviceOpt, this.addHandler, ref first);
        }

        if (semantic == 0 || semantic == MethodSemantics.RemoveOn)
        {
            AddDisplayName(label, this.removeAdviceOpt, this.removeHandler, ref first);
        }

        if (semantic == 0 || semantic == MethodSemantics.Fire)
        {
            AddDisplayName(label, this.fireAdviceOpt, this.fireHandler, ref first);
        }

        return label.ToString();
    }

    /// <summary>
    /// Appends the advice method name only when the AdviceMethodEmpty flag is clear, inserting the
    /// separator as tracked by the shared flag.
    /// </summary>
    private static void AddDisplayName(StringBuilder label, EventInterceptionAdviceOptimizations opt, GenericMethodReference method, ref bool first)
    {
        if ((opt & EventInterceptionAdviceOptimizations.AdviceMethodEmpty) == 0)
        {
            if (first)
            {
                label.Append(", ");
            }
            else
            {
                first = true;
            }

            label.Append(method.Method.Name);
        }
    }

    /// <summary>
    /// Per-event transformation: it rewrites each accessor body so that it calls the matching
    /// advice through a trampoline method on the handler context's type.
    /// </summary>
    private class InterceptionTransformation : AspectWeaverTaskBase.InstanceTransformationBase
    {
        private readonly PostSharp.Sdk.CodeModel.EventDeclaration targetEvent;
        private readonly SymJoinPointAttributes adderSymAttributes;
        private readonly SymJoinPointAttributes removerSymAttributes;
        private readonly SymJoinPointAttributes invokerSymAttributes;
        /// <summary>
        /// Gives access to the advice references, flags, assets and args builder kept by the
        /// weaver.
        /// </summary>
        private readonly EventInterceptionAspectWeaver parent;

        public InterceptionTransformation(
            EventInterceptionAspectWeaver parent,
            AspectWeaverInstance aspectWeaverInstance,
            PostSharp.Sdk.CodeModel.EventDeclaration targetEvent,
            SymJoinPointAttributes adderSymAttributes,
            SymJoinPointAttributes removerSymAttributes,
            SymJoinPointAttributes invokerSymAttributes)

            : base(parent, aspectWeaverInstance)
        {
            this.parent = parent;
            this.targetEvent = targetEvent;
            this.adderSymAttributes = adderSymAttributes;
            this.removerSymAttributes = removerSymAttributes;
            this.invokerSymAttributes = invokerSymAttributes;
        }

        /// <summary>
        /// Every target and semantic gets the same option, UseBindingType.
        /// </summary>
        public override MethodBodyTransformationOptions GetOptions(MetadataDeclaration target, MethodSemantics semantic)
        {
            return MethodBodyTransformationOptions.UseBindingType;
        }

        public override void Implement(MethodBodyTransformationContext context)
        {
            using (var writer = InstructionWriter.GetInstance())
            {
                // Create the handler context on demand.
                var trampolineData = (HandlerContext)context.TransversalState[this];
                if (trampolineData == null)
                {
                    trampolineData = TrampolineFactory.CreateHandlerContext(
                                context,
                                this.targetEvent.Name,
                                this.parent.adviceAssets.BindingConstructor,
                                GenericMap.Empty);
                    context.TransversalState[this] = trampolineData;
                }

                string adviceMethodName;
                IMethod adviceMethod;
                EventInterceptionAdviceOptimizations optimization;
                var mapping = context.MethodMapping;
                SymJoinPointAttributes symAttributes;

                // Chooses the advice, flags, trampoline name and symbol attributes for the
                // accessor being woven; any semantic other than add, remove or fire throws.
                switch (context.MethodSemantic)
                {
                    case MethodSemantics.AddOn:
                        adviceMethod = this.parent.addHandler?.GetInstance(this.AspectWeaverInstance.AspectType);
                        optimization = this.parent.addAdviceOpt;
                        adviceMethodName = "AddHandler";
                        symAttributes = this.adderSymAttributes;

                        break;

                    case MethodSemantics.RemoveOn:
                        adviceMethod = this.parent.removeHandler?.GetInstance(this.AspectWeaverInstance.AspectType);
                        optimization = this.parent.removeAdviceOpt;
                        adviceMethodName = "RemoveHandler";
                        symAttributes = this.removerSymAttributes;

                        break;

                    case MethodSemantics.Fire:
                        adviceMethod = this.parent.fireHandler?.GetInstance(this.AspectWeaverInstance.AspectType);
                        optimization = this.parent.fireAdviceOpt;
                        adviceMethodName = "InvokeHandler";
                        symAttributes = this.invokerSymAttributes;

                        break;

                    default:
                        throw ExceptionHelper.CreateInvalidEnumerationValueException(context.MethodSemantic, "context.MethodSemantic");
                }

                // When the mapping offers the advice args as a context item, the call is wrapped
                // in try/finally so that the args' previous binding is restored afterwards.
                var needsEventInfo = mapping.AvailableContextItems.Contains(
                    MethodMappingContextItem.EventInterceptionAdviceArgs);

                var argsConstructor = this.parent.adviceAssets.ArgsConstructor;

                // Generate the trampoline method implementation.
                var addAdviceTrampoline = this.ImplementAdvice(
                    trampolineData,
                    context.MethodSemantic,
                    adviceMethodName,
                    writer,
                    mapping);

                InstructionBlock methodBlock;
                InstructionBlock finallyBlock;
                InstructionBlock afterTryBlock;

                // A newly created trampoline hands its empty if block, its retarget sequence, its
                // mapping and its return variable to the context as a redirection.
                if (addAdviceTrampoline != null)
                {
                    var redirection = new MethodBodyTransformationRedirection(
                        addAdviceTrampoline.Block,
                        addAdviceTrampoline.Sequence,
                        addAdviceTrampoline.MethodMapping,
                        addAdviceTrampoline.ReturnValueVariable);

                    context.AddRedirection(redirection);
                }

                // With an empty advice, an empty redirection is added and no call is emitted; this
                // return comes after the trampoline redirection, so that redirection is still
                // registered.
                if ((optimization & EventInterceptionAdviceOptimizations.AdviceMethodEmpty) != 0)
                {
                    context.AddRedirection(new MethodBodyTransformationRedirection());
                    return;
                }

                // The pipeline ends here for this accessor when the trampoline already existed.
                if (addAdviceTrampoline == null)
                {
                    context.TerminatePipeline();
                }

                // Add the SymJoinPoint
                if (context.MustAddSymJoinPoint)
                {
                    // For fire, the join point is placed on the event itself; for add and remove
                    // it goes on the original target element.
                    this.AddSymJoinPoint(
                        context.MethodSemantic == MethodSemantics.Fire ? targetEvent : context.OriginalTargetElement,
                        context.MethodSemantic, symAttributes);
                }

                // If the advice args are needed or the method has by-ref parameters, we must surround the
                // advice with a try/finally block.
                if (needsEventInfo || mapping.MethodMappingInformation.HasByRefParameter)
                {
                    // The three blocks are appended in order: methodBlock becomes the protected
                    // try region, finallyBlock its finally handler, and afterTryBlock the target
                    // of the leave instruction.
                    methodBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
                    finallyBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
                    afterTryBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
                    methodBlock.AddExceptionHandlerFinally(finallyBlock, NodePosition.After, null);
                }
                else
                {
                    // Without advice args or by-ref parameters, a single block suffices and no
                    // handler is emitted.
                    methodBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
                    finallyBlock = null;
                    afterTryBlock = null;
                }

                methodBlock.MethodBody.MaxStack = -1;
                // Local variables of the woven method are zero-initialized on entry.
                methodBlock.MethodBody.InitLocalVariables = true;

                // Create the main sequence.
                var mainSequence = methodBlock.AddInstructionSequence(null, NodePosition.After, null);
                writer.AttachInstructionSequence(mainSequence);

                var methodWriter = mapping.CreateWriter();

                // Create local variables
                ILocalStorage adviceLocal = null;
                ILocalStorage bindingLocal = null;
                // Short-lived local typed as EventBinding; it is passed to the args builder and,
                // in the finally block, written back into the args object's TypedBinding field.
                var oldBindingLocal =
                    context.InstructionBlock.DefineLocalVariable(
                        this.parent.adviceAssets.EventBindingType,
                        DebuggerSpecialNames.GetVariableSpecialName(
                            context.InstructionBlock.Domain,
                            "oldBinding",
                            DebuggerSpecialVariableKind.ShortLived));

                // Holds the delegate being added, removed or fired.
                var handlerLocal = methodWriter.MethodMapping.DefineLocalStorage(
                    this.parent.adviceAssets.DelegateType,
                    context.InstructionBlock,
                    "handler",
                    true);

                // The handler comes from the mapping's Handler context item when one exists;
                // otherwise it is read from argument 0 of the mapping.
                if (mapping.AvailableContextItems.Contains(MethodMappingContextItem.Handler))
                {
                    methodWriter.EmitStoreContextItemIntoLocal(
                        MethodMappingContextItem.Handler, writer, handlerLocal);
                }
                else
                {
                    handlerLocal.EmitStore(writer, _ => methodWriter.EmitLoadArgument(0, _));
                }

                // The same writer is used in the finally block to copy by-ref output arguments
                // back.
                var getSourceArgumentsWritter = ArgumentsWriter.GetArgumentsWriter(mapping, 1, 0);

                // The handler field of the shared context is instantiated with the accessor's
                // generic map.
                var handlerField = trampolineData.GetHandlerField().GetGenericInstance(mapping.GenericMap);

                // Write the argument frame.
                this.parent.argsBuilder.EmitStoreAdviceArgsToLocal(
                    this.AspectWeaverInstance,
                    writer,
                    getSourceArgumentsWritter,
                    methodWriter,
                    addAdviceTrampoline?.MethodMapping,
                    (optimization & EventInterceptionAdviceOptimizations.IgnoreArguments) == 0,
                    (optimization & EventInterceptionAdviceOptimizations.IgnoreValue) == 0,
                    targetEvent,
                    targetEvent,
                    targetEvent.DeclaringType.GetGenericInstance(context.MethodMapping.GenericMap),
                    ref adviceLocal,
                    ref bindingLocal,
                    oldBindingLocal,
                    argsConstructor,
                    this.parent.adviceAssets.TypedBindingField,
                    handlerField,
                    handlerLocal.EmitLoad);

                // Emit the call to AddHandler/RemoveHandler/InvokeHandler 
                if (!adviceMethod.IsStatic)
                {
                    // Instance advice needs the aspect's runtime instance as the receiver; static
                    // advice takes only the args.
                    this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer, methodWriter);
                }

                // Load the arguments and call the advice method.
                adviceLocal.EmitLoad(writer);
                writer.EmitInstructionMethod(adviceMethod.GetCallOpCode(), adviceMethod);

                // Set the return value if we have any
                if (context.ReturnValueVariable != null)
                {
                    // Reads ReturnValue from the args object and converts it from object to the
                    // return variable's type before storing it.
                    adviceLocal.EmitLoad(writer);
                    writer.EmitInstructionMethod(OpCodeNumber.Call, this.parent.adviceAssets.GetReturnValueMethod);
                    writer.EmitConvertFromObject(context.ReturnValueVariable.LocalVariable.Type);
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, context.ReturnValueVariable);
                }

                // The try region is left with a leave to a new sequence in afterTryBlock, as IL
                // does not allow falling out of a protected block.
                if (finallyBlock != null)
                {
                    // Leave the try block
                    writer.EmitBranchingInstruction(OpCodeNumber.Leave,
                                                    afterTryBlock.AddInstructionSequence(null, NodePosition.After, null));
                    writer.DetachInstructionSequence();

                    // Create the finally sequence
                    InstructionSequence finallyPostSequence = finallyBlock.AddInstructionSequence(null, NodePosition.After, null);

                    writer.AttachInstructionSequence(finallyPostSequence);

                    // Copies by-ref output arguments back to the caller's parameters even if the
                    // advice throws.
                    if (mapping.MethodMappingInformation.HasByRefParameter)
                    {
                        getSourceArgumentsWritter.EmitRestoreOutputArguments(methodWriter, writer);
                    }

                    if (needsEventInfo)
                    {
                        // Restore the binding
                        adviceLocal.EmitLoad(writer);
                        // Stores the saved binding back into the args object's TypedBinding field,
                        // undoing whatever was set before the call.
                        writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, oldBindingLocal);
                        writer.EmitInstructionField(OpCodeNumber.Stfld, this.parent.adviceAssets.TypedBindingField);
                    }

                    // Finally
                    writer.EmitInstruction(OpCodeNumber.Endfinally);
                }

                writer.DetachInstructionSequence();
            }


            // After the accessor body is written, the project's debugger extensibility service is
            // asked to wrap the method with a finally.
            this.parent.AspectInfrastructureTask.Project.GetService<IDebuggerExtensibilityService>(true).WrapTrampolineWithFinally(context.InstructionBlock.MethodBody.Method);
        }

        /// <summary>
        /// Adds to the handler context's type a virtual, hide-by-sig instance method named after
        /// the advice, with parameters instance, handler, arguments for fire only, and aspectArgs.
        /// Because it has this, IL argument slots shift by one: for fire, aspectArgs is ldarg 4 and
        /// handler is ldarg 2; for add and remove, aspectArgs is ldarg 3. Returns null if the
        /// method already exists.
        /// </summary>
        private AspectWeaverTaskBase.InstanceTransformationBase.TransformationResult ImplementAdvice( HandlerContext assets, MethodSemantics semantics, string adviceMethodName, InstructionWriter writer, MethodMapping mapping )
        {
            var type = assets.GetDeclaringType();
            if (type.Methods.GetOneByName(adviceMethodName) != null)
            {
                // The advice is already implemented.
                return null;
            }

            var module = type.Module;

            var method = new MethodDefDeclaration
            {
                Attributes = System.Reflection.MethodAttributes.FamANDAssem
                    | System.Reflection.MethodAttributes.Family | System.Reflection.MethodAttributes.HideBySig
                    | System.Reflection.MethodAttributes.Virtual,
                Name = adviceMethodName,
                CallingConvention = CallingConvention.HasThis
            };

            type.Methods.Add(method);

            var parameterIndex = 0;

            // The first parameter is the object.
            var instanceParameter = new ParameterDeclaration(parameterIndex,
                    "instance", new PointerTypeSignature(module.Cache.GetIntrinsic(IntrinsicType.Object), true));

            method.Parameters.Add(instanceParameter);

            ++parameterIndex;

            // Second parameter is the handler.
            var handlerParameter = new ParameterDeclaration
                                       (parameterIndex, "handler", this.parent.adviceAssets.DelegateType);

            method.Parameters.Add(handlerParameter);
            ++parameterIndex;

            // For Fire, the third parameter is the arguments.
            ArgumentsWriter argumentsWriter;
            IMethodSignature argumentsSignature = null;
            // Fire trampolines return object and take an Arguments parameter; the arguments writer
            // loads values from that parameter.
            if (semantics == MethodSemantics.Fire)
            {
                method.ReturnParameter = ParameterDeclaration.CreateReturnParameter(module.Cache.GetIntrinsic(IntrinsicType.Object));

                var argsParameter = new ParameterDeclaration(parameterIndex, "arguments", module.Cache.GetType(typeof(Arguments)));

                method.Parameters.Add(argsParameter);
                ++parameterIndex;

                // Built from the accessor's signature with arguments 1 and 0 and mapped through
                // the handler context's generic map; its return type types the return variable.
                argumentsSignature = new MethodSignature(mapping.MethodSignature, 1, 0).MapGenericArguments(assets.GetGenericMap());
                argumentsWriter = ArgumentsWriter.GetArgumentsWriter(mapping, argumentsSignature);

                argumentsWriter.SetLoadArgumentsAction(
                    _ => _.EmitInstructionParameter(OpCodeNumber.Ldarg, argsParameter), argsParameter.ParameterType);
            }
            else
            {
                method.ReturnParameter = ParameterDeclaration.CreateReturnParameter(
                    module.Cache.GetIntrinsic(IntrinsicType.Void));
                // Add and remove trampolines return void and use the add-handler arguments writer.
                argumentsWriter = ArgumentsWriter.GetAddHandlerWriter(mapping);
            }

            // Last parameter: index 3 for fire, 2 for add and remove, which HandlerMethodWriter
            // reads back as the args object.
            var argsInstanceParameter = new ParameterDeclaration(parameterIndex, "aspectArgs", module.Cache.GetIntrinsic(IntrinsicType.Object));
            method.Parameters.Add(argsInstanceParameter);

            // Create the method body.
            method.MethodBody = new MethodBodyDeclaration();
            // The root block receives three children in order: a sequence-point block, the empty
            // ifBlock returned to the caller, and the block that returns.
            method.MethodBody.RootInstructionBlock = method.MethodBody.CreateInstructionBlock();
            InstructionBlock methodBlock = method.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);

            InstructionSequence sequence = methodBlock.AddInstructionSequence(null, NodePosition.After, null);
            writer.AttachInstructionSequence(sequence);
            // Marks the start of the trampoline as a binding sequence point.
            writer.EmitSymbolSequencePoint(PostSharp.Reflection.SymbolSequencePoint.Binding);
            // This NOP is important for the debugger, as the symbol points get applied on the *previous* instruction.
            writer.EmitInstruction(OpCodeNumber.Nop);
            writer.DetachInstructionSequence();

            // No reverse generic map; the event type, mapped through the accessor's generic map,
            // is the type the handler argument is cast to.
            var handlerMapping = new HandlerMethodMapping(mapping, null, argumentsWriter,
                       this.parent.adviceAssets, this.targetEvent.EventType.MapGenericArguments(mapping.GenericMap), semantics);

            InstructionBlock ifBlock = method.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);

            InstructionBlock emitRetargetBlock = method.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);

            InstructionSequence emitRetargetSequence = emitRetargetBlock.AddInstructionSequence(null, NodePosition.After, null);
            writer.AttachInstructionSequence(emitRetargetSequence);

            // Define the variable in which we will store the result of Invoke
            LocalVariableSymbol returnValueVariable = null;
            // For fire with a non-void delegate Invoke, the trampoline returns the return variable
            // converted to object; a void Invoke returns null, and add or remove return nothing.
            if (semantics == MethodSemantics.Fire)
            {
                // Looks up Invoke on the event's delegate type definition to learn its return
                // type.
                if (!this.targetEvent.EventType.GetTypeDefinition(BindingOptions.Default).Methods.GetOneByName("Invoke").ReturnParameter.ParameterType.IsIntrinsic(IntrinsicType.Void))
                {
                    returnValueVariable = method.MethodBody.RootInstructionBlock.DefineLocalVariable(
                        argumentsSignature.ReturnType,
                        DebuggerSpecialNames.SafeGetReturnValueVariableName(this.targetEvent.Domain));
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, returnValueVariable);
                    writer.EmitConvertToObject(argumentsSignature.ReturnType);
                }
                else
                {
                    writer.EmitInstruction(OpCodeNumber.Ldnull);
                }
            }

            // Implementation of Return
            writer.EmitInstruction(OpCodeNumber.Ret);

            writer.DetachInstructionSequence();

            // The empty ifBlock and the retarget sequence let the caller weave into the trampoline
            // ahead of its return.
            return new AspectWeaverTaskBase.InstanceTransformationBase.TransformationResult(ifBlock, emitRetargetSequence, handlerMapping, returnValueVariable);
        }

        /// <summary>
        /// Method mapping used inside the trampoline: it exposes the advice args and the EventInfo
        /// as context items and maps argument loads onto the trampoline's parameters.
        /// </summary>
        internal class HandlerMethodMapping : AspectWeaverTaskBase.MethodMappingBase
        {
            private readonly ITypeSignature valueType;

            private readonly EventAssets assets;

            private readonly MethodSemantics semantics;

            public HandlerMethodMapping(MethodMapping baseMethodMapping,
                GenericMap? reverseGenericMap, ArgumentsWriter argumentsWriter,
                    EventAssets assets, ITypeSignature eventType, MethodSemantics semantic)
            : base(
                   baseMethodMapping,
                   reverseGenericMap,
                   argumentsWriter,
                   MethodMappingContextItem.EventInterceptionAdviceArgs,
                   MethodMappingContextItem.EventInfo,
                   assets.ArgsImplType,
                   assets.GetEventMethod,
                   assets.EventInfoType)
            {
                this.valueType = eventType;
                this.semantics = semantic;
                this.assets = assets;
            }

            public override MethodMappingWriter CreateWriter()
            {
                return new HandlerMethodWriter(this);
            }

            internal class HandlerMethodWriter : AspectWeaverTaskBase.MethodMappingBase.MethodMappingWriterBase
            {
                private readonly HandlerMethodMapping Parent2;

                public HandlerMethodWriter(HandlerMethodMapping parent)
                    : base(parent)
                {
                    this.Parent2 = parent;
                }

                /// <summary>
                /// Index 0 is the handler, read from IL slot 2 and cast to the event type; other
                /// indices exist only for fire and are passed to the base mapping shifted down by
                /// one, so index 2 becomes index 1.
                /// </summary>
                public override void EmitLoadArgument(int index, InstructionWriter writer)
                {
                    if (index == 0)
                    {
                        // The value is always the third argument of the method.
                        writer.EmitInstruction(OpCodeNumber.Ldarg_2);
                        writer.EmitInstructionType(OpCodeNumber.Castclass, this.Parent2.valueType);
                    }
                    else
                    {
                        if (this.Parent2.semantics != MethodSemantics.Fire)
                        {
                            throw new ArgumentOutOfRangeException("index");
                        }

                        this.Parent2.GetBaseMethodMapping().EmitLoadArgument(index - 1, writer);
                    }
                }

                /// <summary>
                /// Index 0, the handler, has no address, and addresses are only given for fire
                /// accessors; the index shift is the same as for plain loads.
                /// </summary>
                public override void EmitLoadArgumentAddress(int index, InstructionWriter writer)
                {
                    if (index <= 0)
                    {
                        throw new ArgumentOutOfRangeException("index");
                    }

                    if (this.Parent2.semantics != MethodSemantics.Fire)
                    {
                        throw new InvalidOperationException();
                    }

                    this.Parent2.GetBaseMethodMapping().EmitLoadArgumentAddress(index - 1, writer);
                }

                /// <summary>
                /// The trampoline cannot store into by-ref arguments through this writer.
                /// </summary>
                public override void EmitStoreByRefArgument(int index, Action<InstructionWriter> emitInstance, InstructionWriter writer)
                {
                    throw new NotSupportedException();
                }

                /// <summary>
                /// Defines a local through DefineArgsArray when none is given, then stores into it
                /// either the args object or its Event property; both results are reported as
                /// writable, and any other context item throws.
                /// </summary>
                public override void EmitStoreContextItemIntoLocal(
                    MethodMappingContextItem methodMappingContextItem,
                    InstructionWriter writer,
                    ref ILocalStorage local,
                    out bool isLocalReadOnly)
                {
                    if (local == null)
                    {
                        local = this.DefineArgsArray(methodMappingContextItem, writer);
                    }
                    if (methodMappingContextItem == MethodMappingContextItem.EventInterceptionAdviceArgs)
                    {
                        local.EmitStore(writer, _ => this.EmitLoadOriginalArgs(_));
                        isLocalReadOnly = false;
                    }
                    else if (methodMappingContextItem == MethodMappingContextItem.EventInfo)
                    {
                        local.EmitStore(writer, _ =>
                        {
                            this.EmitLoadOriginalArgs(_);
                            _.EmitInstructionMethod(OpCodeNumber.Callvirt, this.Parent2.assets.GetEventMethod);
                        });
                        isLocalReadOnly = false;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("methodMappingContextItem");
                    }
                }

                /// <summary>
                /// Loads aspectArgs from slot 4 for fire or slot 3 otherwise, matching the
                /// parameter order built in ImplementAdvice, and casts it to
                /// EventInterceptionArgsImpl.
                /// </summary>
                private void EmitLoadOriginalArgs(InstructionWriter w)
                {
                    w.EmitInstructionByte(OpCodeNumber.Ldarg_S, (byte)(this.Parent2.semantics == MethodSemantics.Fire ? 4 : 3));

                    w.EmitInstructionType(OpCodeNumber.Castclass,
                        this.Parent2.assets.ArgsImplType);
                }
            }
        }
    }

    /// <summary>
    /// Resolves, once in its constructor, the runtime types, constructors, fields and getters
    /// referenced by the emitted code.
    /// </summary>
    private class EventAssets
    {
        public readonly ITypeSignature DelegateType;

        public readonly IMethod GetEventMethod;
        public readonly IMethod GetReturnValueMethod;
        public readonly IGenericMethodDefinition BindingConstructor;

        public readonly INamedType EventBindingType;

        public readonly IField TypedBindingField;

        public readonly INamedType EventInfoType;

        public readonly IMethod ArgsConstructor;

        public readonly INamedType ArgsImplType;

        public EventAssets(ModuleDeclaration module)
        {
            this.EventInfoType = (INamedType)module.Cache.GetType(typeof(System.Reflection.EventInfo));
            this.EventBindingType = (INamedType)module.Cache.GetType(typeof(EventBinding));
            // Constructor passed to the trampoline factory when the handler context is created.
            this.BindingConstructor = module.FindMethod(this.EventBindingType, ".ctor");

            this.ArgsImplType = (INamedType)module.Cache.GetType(typeof(EventInterceptionArgsImpl));
            this.ArgsConstructor = module.FindMethod(this.ArgsImplType, ".ctor");
            // Field through which the binding is saved and then restored in the finally block.
            this.TypedBindingField = module.FindField(this.ArgsImplType, "TypedBinding");
            this.GetEventMethod = module.FindMethod((INamedType)module.Cache.GetType(typeof(EventInterceptionArgs)), "get_Event");
            // Getter read after the advice call to fill the accessor's return value.
            this.GetReturnValueMethod = module.FindMethod((INamedType)module.Cache.GetType(typeof(EventInterceptionArgs)), "get_ReturnValue");
            this.DelegateType = module.Cache.GetType(typeof(Delegate));
        }
    }
}
