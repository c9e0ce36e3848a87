/*
 * Weaves event interception advice into the add, remove and fire accessors of an event. The weaver
 * keeps the advice method for each accessor together with its optimization flags, and gets
 * module-wide type and member references from a cached EventAssets. Each EventAdviceInstance, in
 * Implement, moves the accessor's original code into a new method on a shared binding type (built
 * once by CreateBypassNode). It then rewrites the accessor to build an interception args object
 * and call the advice. EventArgsMapping tells the code moved into that method how its parameters
 * map back to the accessor's arguments and context items.
 */
using System;
using System.Reflection;
using System.Text;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;

/// <summary>
/// An aspect weaver implementing event interception advices.
/// </summary>
internal class EventInterceptionWeaver : MethodLevelAspectWeaver
{
    private readonly GenericMethodReference add;
    private readonly EventInterceptionAdviceOptimizations addAdviceOpt;

    private readonly GenericMethodReference remove;
    private readonly EventInterceptionAdviceOptimizations removeAdviceOpt;

    private readonly GenericMethodReference fire;
    private readonly EventInterceptionAdviceOptimizations fireAdviceOpt;

    private readonly EventAssets assets;
    private readonly EventInterceptionAdviceArgsBuilder argsBuilder;

    public EventInterceptionWeaver(PostSharp.Sdk.AspectWeaver.AspectWeaver aspectWeaver,
        string displayName,
        GenericMethodReference addHandler,
        EventInterceptionAdviceOptimizations addAdviceOpt,
        GenericMethodReference removeHandler,
        EventInterceptionAdviceOptimizations removeAdviceOpt,
        GenericMethodReference fireHandler,
        EventInterceptionAdviceOptimizations fireAdviceOpt)
        : base(aspectWeaver)
    {
        // EventAssets is fetched through the module cache, so every weaver instance on the same
        // module shares one set of resolved references.
        ModuleDeclaration module = this.AspectInfrastructureTask.Project.Module;
        this.assets = module.Cache.GetItem<EventAssets>(() => new EventAssets(module));

        // Each advice reference is paired with its optimization flags; GetDisplayName, GetOptions
        // and Implement all read the pair for the accessor's semantic.
        this.fireAdviceOpt = fireAdviceOpt;
        this.fire = fireHandler;

        this.removeAdviceOpt = removeAdviceOpt;
        this.remove = removeHandler;

        this.addAdviceOpt = addAdviceOpt;
        this.add = addHandler;

        this.argsBuilder = new EventInterceptionAdviceArgsBuilder(this.AspectWeaverTask);

        // Declared effects of this weaver: it adds custom behavior and changes the accessors'
        // control flow.
        Effects.Add("Custom");
        Effects.Add("ChangeControlFlow");
    }

    public AspectWeaverTransformationInstance CreateTransformation(AspectWeaverInstance aspectWeaverInstance, EventDeclaration targetEvent)
    {
        // The same weaving symbol attributes are passed for the adder, remover and invoker; the
        // other overload lets each accessor have its own.
        var symAttrs = aspectWeaverInstance.GetWeavingSymbolAttributes();
        return new EventAdviceInstance( this, aspectWeaverInstance, targetEvent, symAttrs, symAttrs, symAttrs );
    }


    public AspectWeaverTransformationInstance CreateTransformation(AspectWeaverInstance aspectWeaverInstance, EventDeclaration targetEvent, 
        SymJoinPointAttributes adderAttribute, SymJoinPointAttributes removerAttribute, SymJoinPointAttributes invokerAttribute)
    {
        return new EventAdviceInstance( this, aspectWeaverInstance, targetEvent, adderAttribute, removerAttribute, invokerAttribute );
    }

    /// <summary>
    /// Builds a label naming each advice that actually runs for the given semantic. None means all
    /// three accessors. Example: add and remove advices active, fire flagged RequireNothing,
    /// semantics None gives "Intercepted by advice " followed by the add and remove advice names
    /// joined by ", ". If no advice qualifies, the text ends after "advice ".
    /// </summary>
    public override string GetDisplayName(MethodSemantics semantics)
    {
        StringBuilder displayName = new StringBuilder();
        displayName.Append("Intercepted by advice ");

        // Despite its name, this flag controls the ", " separator: it stays false until the first
        // name is written.
        bool put_colon = false;

        if (semantics == MethodSemantics.None || semantics == MethodSemantics.AddOn)
            AppendDisplayName(displayName, this.addAdviceOpt, this.add, ref put_colon);

        if (semantics == MethodSemantics.None || semantics == MethodSemantics.RemoveOn)
            AppendDisplayName(displayName, this.removeAdviceOpt, this.remove, ref put_colon);

        if (semantics == MethodSemantics.None || semantics == MethodSemantics.Fire)
            AppendDisplayName(displayName, this.fireAdviceOpt, this.fire, ref put_colon);

        return displayName.ToString();
    }

    /// <summary>
    /// Skips advices whose flags contain RequireNothing. Otherwise it writes a separator before
    /// every name but the first, and then the advice method's name.
    /// </summary>
    private static void AppendDisplayName(StringBuilder builder, EventInterceptionAdviceOptimizations adviceOptimizations, GenericMethodReference method, ref bool putColon)
    {
        if ((adviceOptimizations & EventInterceptionAdviceOptimizations.RequireNothing) == 0)
        {
            if (putColon)
                builder.Append(", ");
            else
                putColon = true;

            builder.Append(method.Method.Name);
        }
    }

    /// <summary>
    /// One transformation per intercepted event. It holds per-accessor symbol attributes and is
    /// applied once for each accessor semantic.
    /// </summary>
    sealed class EventAdviceInstance : AspectInitializationCompletingInstance
    {
        private readonly EventInterceptionWeaver parent;
        private readonly EventDeclaration targetEvent;

        private readonly SymJoinPointAttributes adderSymAttributes;
        private readonly SymJoinPointAttributes removerSymAttributes;
        private readonly SymJoinPointAttributes invokerSymAttributes;

        public EventAdviceInstance(EventInterceptionWeaver parent, AspectWeaverInstance aspectWeaverInstance, EventDeclaration targetEvent, 
            SymJoinPointAttributes adderSymAttributes, SymJoinPointAttributes removerSymAttributes, SymJoinPointAttributes invokerSymAttributes)
            : base(parent, aspectWeaverInstance)
        {
            this.parent = parent;
            this.targetEvent = targetEvent;
            this.adderSymAttributes = adderSymAttributes;
            this.removerSymAttributes = removerSymAttributes;
            this.invokerSymAttributes = invokerSymAttributes;

            // Accessors are prepared when the instance is created, before any accessor body is
            // transformed.
            EventAccessorHelper.PrepareAccessors(this.parent.AspectInfrastructureTask, targetEvent, this);
        }

        /// <summary>
        /// UseBindingType is always set. CreateBranch is added only when the accessor's advice is
        /// flagged RequireNothing, matching the path in Implement that only adds an empty
        /// redirection.
        /// </summary>
        public override MethodBodyTransformationOptions GetOptions(MetadataDeclaration targetElement, MethodSemantics semantic)
        {
            MethodBodyTransformationOptions flags = MethodBodyTransformationOptions.UseBindingType;

            EventInterceptionAdviceOptimizations adviceOptimizations;
            switch (semantic)
            {
                case MethodSemantics.AddOn:
                    adviceOptimizations = this.parent.addAdviceOpt;
                    break;

                case MethodSemantics.RemoveOn:
                    adviceOptimizations = this.parent.removeAdviceOpt;
                    break;

                case MethodSemantics.Fire:
                    adviceOptimizations = this.parent.fireAdviceOpt;
                    break;

                // Only AddOn, RemoveOn and Fire are valid; any other semantic throws.
                default:
                    throw ExceptionHelper.CreateInvalidEnumerationValueException(semantic, "semantic");
            }

            if ((adviceOptimizations & EventInterceptionAdviceOptimizations.RequireNothing) != 0)
            {
                flags |= MethodBodyTransformationOptions.CreateBranch;
            }

            return flags;
        }

        public override void Implement(MethodBodyTransformationContext context)
        {
            using (InstructionWriter writer = new InstructionWriter())
            {
                // TransversalState is keyed by this instance, so the binding builder is created on
                // the first Implement call and reused by later calls that see the same state. All
                // accessors of the event then share one binding type.
                SingletonBindingBuilder bindingBuilder = (SingletonBindingBuilder)context.TransversalState[this];
                if (bindingBuilder == null)
                {
                    bindingBuilder = BindingFactory.Create(context, this.targetEvent.Name, this.parent.assets.EventBindingConstructor, GenericMap.Empty);
                    context.TransversalState[this] = bindingBuilder;
                }

                #region Initializations

                MethodMapping mapping = context.MethodMapping;

                String methodName;
                IMethod adviceMethod;
                EventInterceptionAdviceOptimizations opt;
                SymJoinPointAttributes adviceSymAttributes;
                // The semantic selects the advice, its flags, the name of the bypass method and
                // the symbol attributes. For example, RemoveOn gives the remove advice and
                // "RemoveHandler".
                switch (context.MethodSemantic)
                {
                    case MethodSemantics.AddOn:
                        adviceMethod = (parent.add != null) ? parent.add.GetInstance(this.AspectWeaverInstance.AspectType) : null;
                        opt = parent.addAdviceOpt; 
                        methodName = "AddHandler";
                        adviceSymAttributes = adderSymAttributes;
                        break;

                    case MethodSemantics.RemoveOn:
                        adviceMethod = (parent.remove != null) ? parent.remove.GetInstance(this.AspectWeaverInstance.AspectType) : null;
                        opt = parent.removeAdviceOpt; 
                        methodName = "RemoveHandler";
                        adviceSymAttributes = removerSymAttributes;
                        break;

                    case MethodSemantics.Fire:
                        adviceMethod = (parent.fire != null) ? parent.fire.GetInstance(this.AspectWeaverInstance.AspectType) : null;
                        opt = parent.fireAdviceOpt; 
                        methodName = "InvokeHandler";
                        adviceSymAttributes = invokerSymAttributes;
                        break;
                        
                    default:
                        throw ExceptionHelper.CreateInvalidEnumerationValueException(context.MethodMapping, "context.MethodSemantic");
                }

                // True when the accessor's mapping can provide the interception args object.
                // Together with by-ref parameters, this decides below whether a try/finally is
                // emitted.
                bool activateArgs = mapping.AvailableContextItems.Contains(MethodMappingContextItem.EventInterceptionAdviceArgs);

                IMethod argsConstructor = parent.assets.ArgsImplConstructor;

                // Returns null when the binding type already has a method with this name, so a
                // redirection into the bypass method is registered only once per accessor kind.
                BypassNode bypassNode = CreateBypassNode( bindingBuilder, context.MethodSemantic, methodName, writer, mapping );

                if( bypassNode != null )
                {
                    MethodBodyTransformationRedirection redirection = new MethodBodyTransformationRedirection(
                        bypassNode.Block, bypassNode.Sequence, bypassNode.MethodMapping, bypassNode.ReturnValueLocal);
                    context.AddRedirection( redirection ); 
                }

                // When the advice needs nothing, only an empty redirection is added and no advice
                // call is emitted.
                if ((opt & EventInterceptionAdviceOptimizations.RequireNothing) != 0)
                {
                    context.AddRedirection(new MethodBodyTransformationRedirection());
                    return;
                }
                else if( bypassNode == null )
                {
                    // Reached when the bypass method already existed; the pipeline is stopped for
                    // this accessor.
                    context.TerminatePipeline();
                }

                #endregion

                #region SymJoinPoint

                if (context.MustAddSymJoinPoint)
                {
                    // For Fire the join point is attached to the event itself, and for add and
                    // remove to the accessor element being transformed.
                    base.AddSymJoinPoint(
                        ( context.MethodSemantic ==MethodSemantics.Fire ) ? this.targetEvent : context.OriginalTargetElement,
                        context.MethodSemantic,
                        context.Ordinal, 
                        adviceSymAttributes);
                }

                #endregion

                #region Body block

                InstructionBlock faultBlock;
                InstructionBlock finallyBlock, mainBlock;

                // A try/finally block is needed only if the "EventInterceptionArgs" object
                // is used by the target method or if the target method 
                // uses a "by-ref" parameter.
                bool needInstructionBlock = activateArgs || mapping.MethodMappingInformation.HasByRefParameter;

                // Without a try/finally the advice call goes into a single child block. Otherwise
                // three sibling blocks are appended: main (protected by the finally), finally, and
                // a third block that serves only as the target of the leave.
                if (!needInstructionBlock)
                {
                    mainBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
                    finallyBlock = null;
                    faultBlock = null;
                }
                else
                {
                    mainBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
                    finallyBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
                    faultBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
                    mainBlock.AddExceptionHandlerFinally(finallyBlock, NodePosition.After, null);
                }


                // The method body's stack size is set to -1 and its local variables are set to be
                // initialized.
                mainBlock.MethodBody.MaxStack = -1;
                mainBlock.MethodBody.InitLocalVariables = true;

                InstructionSequence originalCodeSequence = mainBlock.AddInstructionSequence(null, NodePosition.After, null);

                writer.AttachInstructionSequence(originalCodeSequence);

                #endregion

                #region Body instructions

                MethodMappingWriter mappingWriter = mapping.CreateWriter();

                ILocalStorage storageForPreviousBinding = null;
                ILocalStorage storageForInterceptionArgs = null;

                // Introduce the oldBinding local
                LocalVariableSymbol oldBinding = context.InstructionBlock.DefineLocalVariable(this.parent.assets.EventBindingType, DebuggerSpecialNames.GetVariableSpecialName("oldBinding", DebuggerSpecialVariableKind.ShortLived));

                // Get the local storage for the new binding.
                ILocalStorage storageForNewBinding = mappingWriter.MethodMapping.DefineLocalStorage(this.parent.assets.DelegateType, context.InstructionBlock, "handler", true);
                // The handler comes from the Handler context item when the mapping offers it,
                // otherwise from argument 0 of the accessor.
                if (mapping.AvailableContextItems.Contains(MethodMappingContextItem.Handler))
                    mappingWriter.EmitStoreContextItemIntoLocal(MethodMappingContextItem.Handler, writer, storageForNewBinding);
                else
                    storageForNewBinding.EmitStore(writer, delegate(InstructionWriter writer1) { mappingWriter.EmitLoadArgument(0, writer1); });

                // Create a new "arguments" object.
                ArgumentsWriter targetArgumentsWriter = ArgumentsWriter.GetArgumentsWriter(mapping, 1, 0);

                // The binding singleton field is instantiated with the accessor's generic map so
                // generic declaring types get the right field reference.
                IField singletonField = bindingBuilder.GetSingletonField().GetGenericInstance(mapping.GenericMap);

                // Emits creation of the args object into storageForInterceptionArgs, passing the
                // bypass method's mapping if one was created. The return value and the arguments
                // are captured unless the matching Ignore flag is set. The previous binding is
                // saved into oldBinding, and the new binding and handler are loaded through the
                // given delegates.
                this.parent.argsBuilder.EmitStoreAdviceArgsToLocal(AspectWeaverInstance, writer, targetArgumentsWriter, mappingWriter,
                   bypassNode != null ? bypassNode.MethodMapping : null,
                   (opt & EventInterceptionAdviceOptimizations.IgnoreReturnValue) == 0, 
                   (opt & EventInterceptionAdviceOptimizations.IgnoreArguments) == 0, 
                   this.targetEvent, this.targetEvent, this.targetEvent.DeclaringType.GetGenericInstance(context.MethodMapping.GenericMap),
                   ref storageForInterceptionArgs, ref storageForPreviousBinding, oldBinding, 
                   argsConstructor, this.parent.assets.TypedBindingField, singletonField, storageForNewBinding.EmitLoad  );

                // Update the host.
                if (!adviceMethod.IsStatic)
                    this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer, mappingWriter);

                storageForInterceptionArgs.EmitLoad(writer);
                // GetCallOpCode picks the call instruction that suits the advice method.
                writer.EmitInstructionMethod(MethodExtensions.GetCallOpCode(adviceMethod), adviceMethod);
                
                #region Finally block and fault block

                // Generate a finally block if necessary, and close the previous blocks.
                if (finallyBlock != null)
                {
                    // Leaving the protected block jumps to an empty sequence in the block placed
                    // after the finally, so execution continues past the handler after the finally
                    // runs.
                    writer.EmitBranchingInstruction(OpCodeNumber.Leave, faultBlock.AddInstructionSequence(null, NodePosition.After, null));

                    writer.DetachInstructionSequence();

                    InstructionSequence finallySequence = finallyBlock.AddInstructionSequence(null, NodePosition.After, null);
                    writer.AttachInstructionSequence(finallySequence);

                    // By-ref arguments are written back from the arguments object even when the
                    // advice throws.
                    if (mapping.MethodMappingInformation.HasByRefParameter)
                    {
                        targetArgumentsWriter.EmitStoreByRefArguments(mappingWriter, writer);
                    }

                    if (activateArgs)
                    {
                        // Restores the args object's TypedBinding field to the binding saved
                        // before the advice call.
                        storageForInterceptionArgs.EmitLoad(writer);
                        writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, oldBinding);
                        writer.EmitInstructionField(OpCodeNumber.Stfld, this.parent.assets.TypedBindingField);
                    }
                    writer.EmitInstruction(OpCodeNumber.Endfinally);
                }

                #endregion

                writer.DetachInstructionSequence();
                
                #endregion
            }
        }

        /// <summary>
        /// Creates, on the binding type, a virtual method that will receive the accessor's original
        /// code. For Fire its parameters are this=0, instance=1, handler=2, arguments=3,
        /// aspectArgs=4; otherwise this=0, instance=1, handler=2, aspectArgs=3.
        /// EventArgsMappingWriter depends on these positions.
        /// </summary>
        private BypassNode CreateBypassNode(SingletonBindingBuilder bindingBuilder, MethodSemantics semantics, 
            String methodName, InstructionWriter writer, MethodMapping mapping )
        {
            TypeDefDeclaration typeDef = bindingBuilder.GetBindingType();

            // A name match on the binding type means the bypass method was already built, and the
            // caller gets null.
            if (typeDef.Methods.GetOneByName(methodName) != null)
                return null;
            
            ModuleDeclaration module = typeDef.Module;

            // FamANDAssem and Family combined equal FamORAssem, so the method is protected
            // internal, overridable and hide-by-signature.
            MethodDefDeclaration methodDef = new MethodDefDeclaration()
                                                {
                                                    Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                                                    Name = methodName,
                                                    CallingConvention = CallingConvention.HasThis,
                                                };
            typeDef.Methods.Add(methodDef);

            // 1st argument is the instance.
            int i = 0;
            // The instance is passed by managed reference to object.
            ParameterDeclaration parameterInstance = new ParameterDeclaration(i, "instance", new PointerTypeSignature(module.Cache.GetIntrinsic(IntrinsicType.Object), true) );
            methodDef.Parameters.Add(parameterInstance);
            i++;

            // 2nd argument is the delegate.
            ParameterDeclaration parameterDelegate = new ParameterDeclaration(i, "handler", this.parent.assets.DelegateType);
            methodDef.Parameters.Add(parameterDelegate);
            i++;

            ArgumentsWriter sourceArgumentsWriter;
            IMethodSignature sourceMethodSignature = null;
            // Only Fire carries the accessor's arguments and returns a boxed object; add and
            // remove return void and take no Arguments parameter.
            if (semantics == MethodSemantics.Fire)
            {
                // Return value.
                methodDef.ReturnParameter = ParameterDeclaration.CreateReturnParameter( module.Cache.GetIntrinsic(IntrinsicType.Object));

                // Next argument is the Arguments object.
                ParameterDeclaration argumentsParameter = new ParameterDeclaration(i, "arguments", module.Cache.GetType(typeof(Arguments)));
                methodDef.Parameters.Add(argumentsParameter);
                i++;

                // Create the arguments writer.
                sourceMethodSignature = new MethodSignature(mapping.MethodSignature, 1, 0).MapGenericArguments(bindingBuilder.GetTypeGenericMap());
                sourceArgumentsWriter = ArgumentsWriter.GetArgumentsWriter(mapping, sourceMethodSignature);

                // Arguments for the moved code are read from the Arguments parameter instead of
                // the accessor's own parameters.
                sourceArgumentsWriter.SetLoadArgumentsAction(
                    delegate(InstructionWriter argsWriter) { argsWriter.EmitInstructionParameter(OpCodeNumber.Ldarg, argumentsParameter); },
                    argumentsParameter.ParameterType);
            }
            else
            {
                methodDef.ReturnParameter = ParameterDeclaration.CreateReturnParameter(module.Cache.GetIntrinsic(IntrinsicType.Void));

                sourceArgumentsWriter = ArgumentsWriter.CreateForMapping(mapping);
            }

            // Last parameter is original arguments object.
            ParameterDeclaration originalArgsParameter = new ParameterDeclaration(i, "aspectArgs",
                module.Cache.GetIntrinsic(IntrinsicType.Object));
            methodDef.Parameters.Add(originalArgsParameter);
            methodDef.MethodBody = new MethodBodyDeclaration();


            methodDef.MethodBody.RootInstructionBlock = methodDef.MethodBody.CreateInstructionBlock();

            // This mapping, with no reverse generic map, is what the redirected code uses to reach
            // its handler, arguments and context items inside the bypass method.
            var methodMapping = new EventArgsMapping(mapping, null, sourceArgumentsWriter, this.parent.assets,
                this.targetEvent.EventType.MapGenericArguments(mapping.GenericMap), semantics);

            // The main block is left empty here; it is handed to the redirection so the original
            // code is emitted into it, before the remaining block that returns.
            InstructionBlock mainBlock = methodDef.MethodBody.RootInstructionBlock.AddChildBlock(
              null, NodePosition.After, null );

            InstructionBlock remainingBlock = methodDef.MethodBody.RootInstructionBlock.AddChildBlock(
                null, NodePosition.After, null);

             InstructionSequence remainingSequence = remainingBlock.AddInstructionSequence(
                null, NodePosition.After, null);

             writer.AttachInstructionSequence( remainingSequence );

            LocalVariableSymbol retvalLocal = null;

            if (semantics == MethodSemantics.Fire)
            {
                // The return value is taken from the event delegate type's Invoke method. A
                // non-void result is read from a return-value local and boxed to object; a void
                // result returns null.
                if (!IntrinsicTypeSignature.Is(this.targetEvent.EventType.GetTypeDefinition().Methods.GetOneByName("Invoke").ReturnParameter.ParameterType,
                        IntrinsicType.Void))
                {
                    retvalLocal = methodDef.MethodBody.RootInstructionBlock.DefineLocalVariable(sourceMethodSignature.ReturnType,
                          DebuggerSpecialNames.ReturnValueSpecialName);

                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, retvalLocal);
                    writer.EmitConvertToObject(sourceMethodSignature.ReturnType);
                }
                else
                {
                    writer.EmitInstruction(OpCodeNumber.Ldnull);
                }
            }

            // For add and remove this is the whole epilogue, since the method returns void.
            writer.EmitInstruction(OpCodeNumber.Ret);
            writer.DetachInstructionSequence();

            return new BypassNode(
                 mainBlock, remainingSequence, methodMapping, retvalLocal );
        }

		/// <summary>
		/// Method mapping for code running inside the bypass method. It maps argument 0 to the
		/// handler and later arguments to the fired event's arguments, and it serves the args
		/// object and EventInfo from the aspectArgs parameter.
		/// </summary>
		internal class EventArgsMapping : DerivedMethodMapping
        {
        	private readonly ITypeSignature m_eventType;
        	private readonly EventAssets assets;
            private readonly MethodSemantics semantic;
            
        	/// <summary>
        	/// The base receives the two context items this mapping serves, the args implementation
        	/// type, the get_Event method and the EventInfo type.
        	/// </summary>
        	public EventArgsMapping(MethodMapping baseMethodMapping, GenericMap? reverseGenericMap, ArgumentsWriter argumentsWriter, EventAssets assets, 
        	                             ITypeSignature eventType, MethodSemantics semantic)
        		:base(baseMethodMapping, reverseGenericMap, argumentsWriter, MethodMappingContextItem.EventInterceptionAdviceArgs, 
        		      MethodMappingContextItem.EventInfo, assets.ArgsImplType, assets.GetEventMethod, assets.EventInfoType)
        	{
        		this.m_eventType = eventType;
                this.semantic = semantic;
        		this.assets = assets;
        	}

            public override MethodMappingWriter CreateWriter()
            {
                return new EventArgsMappingWriter(this);
            }

            internal class EventArgsMappingWriter : DerivedMappingWriter
            {
                readonly EventArgsMapping parent;

                public EventArgsMappingWriter(EventArgsMapping parent)
                    :base(parent)
                {
                    this.parent = parent;
                }

                /// <summary>
                /// Index 0 is the handler: argument 2 is loaded and cast to the event's delegate
                /// type. Other indices exist only for Fire and shift down by one into the canonical
                /// mapping, so index 1 loads the first argument of the fired event.
                /// </summary>
                public override void EmitLoadArgument(int index, InstructionWriter writer)
                {
                    if (index == 0)
                    {
                        writer.EmitInstruction(OpCodeNumber.Ldarg_2);
                        writer.EmitInstructionType(OpCodeNumber.Castclass, parent.m_eventType);
                    }
                    else
                    {
                        if (parent.semantic != MethodSemantics.Fire)
                            throw new ArgumentOutOfRangeException("index");

                        parent.GetCanonicalMethodMapping().EmitLoadArgument(index - 1, writer);
                    }
                }

                /// <summary>
                /// Addresses are available only for the fired event's arguments, with the same
                /// shift by one; index 0, the handler, has no address.
                /// </summary>
                public override void EmitLoadArgumentAddress(int index, InstructionWriter writer)
                {
                    if (index <= 0)
                        throw new ArgumentOutOfRangeException("index");

                    if (parent.semantic != MethodSemantics.Fire)
                        throw new InvalidOperationException();

                    parent.GetCanonicalMethodMapping().EmitLoadArgumentAddress(index - 1, writer);
                }

                /// <summary>
                /// By-ref stores are not supported through this mapping.
                /// </summary>
                public override void EmitStoreByRefArgument(int index, Action<InstructionWriter> loadValueTask, InstructionWriter writer)
                {
                    throw new NotSupportedException();
                }

                /// <summary>
                /// A local is created when none is given. The args object is read from the
                /// aspectArgs parameter, at position 4 for Fire and 3 otherwise, and cast to the
                /// args implementation type. For EventInfo, get_Event is then called on it. Neither
                /// value is boxed.
                /// </summary>
                public override void EmitStoreContextItemIntoLocal(MethodMappingContextItem methodMappingContextItem, InstructionWriter writer, ref ILocalStorage localStorage, out bool valueBoxed)
                {
                    if (localStorage == null)
                        localStorage = this.CreateLocalStorage(methodMappingContextItem, writer);

                    if (methodMappingContextItem == MethodMappingContextItem.EventInterceptionAdviceArgs)
                    {
                        localStorage.EmitStore(writer, delegate(InstructionWriter writer1)
                                                        {
                                                            writer1.EmitInstructionByte( OpCodeNumber.Ldarg_S,
                                                               (byte)(parent.semantic == MethodSemantics.Fire ? 4 : 3) );
                                                            writer1.EmitInstructionType( OpCodeNumber.Castclass,
                                                                parent.assets.ArgsImplType );
                                                        });
                        valueBoxed = false;
                    }
                    else if (methodMappingContextItem == MethodMappingContextItem.EventInfo)
                    {
                        localStorage.EmitStore(writer, delegate(InstructionWriter writer1)
                                                        {
                                                            writer1.EmitInstructionByte(OpCodeNumber.Ldarg_S,
                                                               (byte)(parent.semantic == MethodSemantics.Fire ? 4 : 3));
                                                             writer1.EmitInstructionType(OpCodeNumber.Castclass,
                                                                parent.assets.ArgsImplType);
                                                             writer1.EmitInstructionMethod(OpCodeNumber.Callvirt,
                                                                parent.assets.GetEventMethod);
                  
                                                        });
                        valueBoxed = false;
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("methodMappingContextItem");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Type, method and field references resolved once per module and shared through the module
    /// cache by every weaver on it.
    /// </summary>
    private class EventAssets
    {
        public readonly INamedType EventInfoType;
        public readonly IGenericMethodDefinition EventBindingConstructor;
        public readonly INamedType EventBindingType;
        public readonly IMethod ArgsImplConstructor;
        public readonly IField TypedBindingField;
        public readonly IMethod GetEventMethod;
        public readonly ITypeSignature DelegateType;
        public readonly INamedType ArgsImplType;

        public EventAssets(ModuleDeclaration module)
        {
            this.EventInfoType = (INamedType)module.Cache.GetType(typeof (EventInfo));
            this.EventBindingType = (INamedType)module.Cache.GetType(typeof (EventBinding));
            // The binding and args constructors are found by the ".ctor" name.
            this.EventBindingConstructor = module.FindMethod(this.EventBindingType, ".ctor");

            this.ArgsImplType = (INamedType)module.Cache.GetType( typeof(EventInterceptionArgsImpl) );
            this.ArgsImplConstructor = module.FindMethod(this.ArgsImplType, ".ctor");
            // The args object's TypedBinding field, which is saved before the advice call and
            // restored in the finally block.
            this.TypedBindingField = module.FindField(this.ArgsImplType, "TypedBinding");

            this.GetEventMethod = module.FindMethod((INamedType)module.Cache.GetType(typeof(EventInterceptionArgs)), "get_Event");
            // Delegate is resolved by its assembly-qualified name with binding maps applied; it
            // types the handler local and the bypass method's handler parameter.
            this.DelegateType = module.FindType("System.Delegate, mscorlib", BindingOptions.ApplyBindingMaps);
        }
    }
}
