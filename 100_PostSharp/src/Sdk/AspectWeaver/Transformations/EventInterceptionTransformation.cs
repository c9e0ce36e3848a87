/*
 * Weaves event-interception advice into an event's add, remove and fire accessors while an aspect
 * is applied. The outer transformation holds one advice method reference and one set of
 * optimization flags per accessor kind, and creates one instance per target event. For each
 * accessor body, Implement gets or creates a binding type that is shared through
 * context.TransversalState. It adds a binding handler method to that type and redirects the
 * original body into it, then emits code that builds the advice arguments, calls the advice and
 * copies back the return value and by-ref arguments. EventBindingMethodMapping maps argument and
 * context-item loads inside the generated handler onto that handler's parameters, and Assets holds
 * the runtime types and members resolved once per module.
 */
using System;
using System.Reflection;
using System.Text;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.WeavingSymbols;
using PostSharp.Sdk.Utilities;
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Holds the per-accessor advice references and optimization flags, which are read by the
    /// instances that CreateInstance returns for each intercepted event.
    /// </summary>
    internal class EventInterceptionTransformation : InterceptionTransformation
    {
        /// <summary>
        /// Runtime types and members looked up by reflection name in the target module, so emitted
        /// code can reference them. The outer constructor obtains one instance through
        /// module.Cache.GetItem, so every transformation in the module shares it.
        /// </summary>
        private class Assets
        {
            public readonly INamedType EventInfoType;
            public readonly IGenericMethodDefinition EventBindingConstructor;
            public readonly INamedType EventBindingType;
            public readonly IMethod EventInterceptionArgsConstructor;
            public readonly IField EventInterceptionArgsTypedBindingField;
            public readonly IMethod EventInterceptionArgsGetEventMethod;
            public readonly ITypeSignature DelegateType;
            public readonly INamedType EventInterceptionArgsImplType;
            public readonly IMethod EventInterceptionArgsReturnValueGetter;

            public Assets( ModuleDeclaration module )
            {
                EventInfoType = (INamedType) module.Cache.GetType( typeof(EventInfo) );
                EventBindingType = (INamedType)module.Cache.GetType( typeof(EventBinding) );
                // Found by the name ".ctor" and used as the base constructor when the binding type
                // is created for an event.
                EventBindingConstructor = module.FindMethod( EventBindingType, ".ctor" );
                
                EventInterceptionArgsImplType = (INamedType)module.Cache.GetType(typeof(EventInterceptionArgsImpl));
                EventInterceptionArgsConstructor = module.FindMethod(EventInterceptionArgsImplType, ".ctor" );
                // TypedBinding is assigned while the advice arguments are stored, and is reset
                // from the oldBinding local in the finally block that Implement emits.
                EventInterceptionArgsTypedBindingField = module.FindField(EventInterceptionArgsImplType, "TypedBinding" );
                
                // get_Event is looked up on the public EventInterceptionArgs type rather than the
                // Impl type, and is used to produce the EventInfo context item.
                EventInterceptionArgsGetEventMethod = module.FindMethod((INamedType)module.Cache.GetType( typeof(EventInterceptionArgs) ), "get_Event");
                // Read after the advice call, when the intercepted accessor has a return value to
                // fill.
                EventInterceptionArgsReturnValueGetter = module.FindMethod((INamedType)module.Cache.GetType(typeof(EventInterceptionArgs)), "get_ReturnValue");
                DelegateType = module.Cache.GetType( typeof(Delegate) );
            }
        }

        /// <summary>
        /// Created once per intercepted event; each accessor kind gets its own symbol join point
        /// attributes, chosen in Implement by the method semantic.
        /// </summary>
        private class EventInterceptionTransformationInstance : InterceptionTransformationInstance
        {
            private readonly EventInterceptionTransformation parent;
            private readonly EventDeclaration targetEvent;
            private readonly SymJoinPointAttributes adderSymAttributes;
            private readonly SymJoinPointAttributes removerSymAttributes;
            private readonly SymJoinPointAttributes invokerSymAttributes;

            public EventInterceptionTransformationInstance(EventInterceptionTransformation parent,
                                                           AspectWeaverInstance aspectWeaverInstance,
                                                           EventDeclaration targetEvent,
                                                           SymJoinPointAttributes adderSymAttributes,
                                                           SymJoinPointAttributes removerSymAttributes,
                                                           SymJoinPointAttributes invokerSymAttributes)
                : base( parent, aspectWeaverInstance )
            {
                this.parent = parent;
                this.targetEvent = targetEvent;
                this.adderSymAttributes = adderSymAttributes;
                this.removerSymAttributes = removerSymAttributes;
                this.invokerSymAttributes = invokerSymAttributes;
            }

            /// <summary>
            /// Returns UseBindingType for every element and semantic, so the pipeline hands
            /// Implement a context that supports a binding type.
            /// </summary>
            public override MethodBodyTransformationOptions GetOptions( MetadataDeclaration originalTargetElement,
                                                                        MethodSemantics semantic )
            {
                return MethodBodyTransformationOptions.UseBindingType;
            }

            /// <summary>
            /// Runs once per accessor body of the target event. The first accessor to run creates
            /// the binding type and all later accessors reuse it. Each run adds a named handler to
            /// that type if the handler is missing, then emits the advice call into the accessor.
            /// </summary>
            public override void Implement( MethodBodyTransformationContext context )
            {
                using( InstructionWriter writer = InstructionWriter.GetInstance() )
                {
                    // Implements binding handler.

                    BindingTypeBuilder bindingTypeBuilder =
                        (BindingTypeBuilder)context.TransversalState[this];
                    // The binding type is keyed by this instance in TransversalState, so add,
                    // remove and fire handlers of one event all land on a single type, whichever
                    // accessor comes first.
                    if( bindingTypeBuilder == null )
                    {
                        bindingTypeBuilder = OtherBindingTypeBuilder.CreateBindingType(context,
                                                                                       targetEvent.Name,
                                                                                       parent.assets.
                                                                                           EventBindingConstructor,
                                                                                       GenericMap.Empty);
                        context.TransversalState[this] = bindingTypeBuilder;
                    }

                    string bindingHandlerName;
                    IMethod targetHandler;
                    EventInterceptionAdviceOptimizations advice;
                    MethodMapping methodMapping = context.MethodMapping;
                    SymJoinPointAttributes symJoinPointAttributes;

                    // Chooses the advice method, its optimization flags, the name of the binding
                    // method and the symbol attributes for the accessor kind; any semantic other
                    // than add, remove or fire throws.
                    switch( context.MethodSemantic )
                    {
                        case MethodSemantics.AddOn:
                            targetHandler = parent.addHandler != null
                                                ? parent.addHandler.GetInstance( AspectWeaverInstance.AspectType )
                                                : null;
                            advice = parent.addAdviceOpt;
                            bindingHandlerName = "AddHandler";
                            symJoinPointAttributes = adderSymAttributes;
                            break;

                        case MethodSemantics.RemoveOn:
                            targetHandler = parent.removeHandler != null
                                                ? parent.removeHandler.GetInstance( AspectWeaverInstance.AspectType )
                                                : null;
                            advice = parent.removeAdviceOpt;
                            bindingHandlerName = "RemoveHandler";
                            symJoinPointAttributes = removerSymAttributes;
                            break;

                        case MethodSemantics.Fire:
                            targetHandler = parent.fireHandler != null
                                                ? parent.fireHandler.GetInstance( AspectWeaverInstance.AspectType )
                                                : null;
                            advice = parent.fireAdviceOpt;
                            bindingHandlerName = "InvokeHandler";
                            symJoinPointAttributes = invokerSymAttributes;
                            break;

                        default:

                            throw ExceptionHelper.CreateInvalidEnumerationValueException( context.MethodSemantic,
                                                                                          "context.MethodSemantic" );
                    }
                    // When the mapping offers the advice args as a context item, the TypedBinding
                    // field must be restored afterwards, which is one of the two reasons a
                    // try/finally is built below.
                    bool bindingHandlerIsExpectingArgs = methodMapping.AvailableContextItems.Contains(
                        MethodMappingContextItem.EventInterceptionAdviceArgs);
                    IMethod bindingHandlerConstructor = parent.assets.EventInterceptionArgsConstructor;

                    // Returns null when the binding type already has a method with this name, and
                    // otherwise returns the empty block, leave target, mapping and return variable
                    // of the new method.
                    RedirectInfo bindingHandlerRedirect = ImplementBindingHandler( bindingTypeBuilder,
                                                                                   context.MethodSemantic,
                                                                                   bindingHandlerName, writer,
                                                                                   methodMapping );
                    
                    if (bindingHandlerRedirect != null)
                    {
                        // We use the original MethodMapping for the following transformation because it has type
                        // GenericParameterBindingType instead of GenericType. It means that the generic arguments will
                        // be initialized directly from the supertype, while for a given instance without binding type they 
                        // can only be found in the implementing type.
                        MethodBodyTransformationRedirection bindingHandlerTransformationRedirection = new MethodBodyTransformationRedirection(
                            bindingHandlerRedirect.InstructionBlock, bindingHandlerRedirect.LeaveBranchTarget,
                            bindingHandlerRedirect.MethodMapping, bindingHandlerRedirect.ReturnVariable);
                        
                        context.AddRedirection(bindingHandlerTransformationRedirection);
                    }

                    // We don't actually do anything in that case.
                    if ((advice & EventInterceptionAdviceOptimizations.AlwaysProceedFalse) != 0)
                    {
                        context.AddRedirection( new MethodBodyTransformationRedirection() );
                        return;
                    }

                    // The pipeline is terminated, but code generation still continues below and
                    // emits the advice call into this accessor.
                    if( bindingHandlerRedirect == null )
                    {
                        // OK, existing handler, so we have it all. Let's terminate there.
                        context.TerminatePipeline();
                    }

                    if( context.MustAddSymJoinPoint )
                    {
                        // The fire join point is attached to the event itself, while the add and
                        // remove join points are attached to the original accessor method.
                        AddSymJoinPoint( context.MethodSemantic == MethodSemantics.Fire
                                             ? (MetadataDeclaration) targetEvent
                                             : context.OriginalTargetElement,
                                         context.MethodSemantic, symJoinPointAttributes );
                    }

                    InstructionBlock mainlineBlock,
                                     finallyBlock = null,
                                     faultBlock;

                    // A protected region is needed only when TypedBinding must be restored or
                    // by-ref arguments must be written back. The third block is never a handler:
                    // it only receives the Leave target that closes the region.
                    if( bindingHandlerIsExpectingArgs || methodMapping.MethodMappingInformation.HasByRefParameter )
                    {
                        mainlineBlock = context.InstructionBlock.AddChildBlock( null,
                                                                                NodePosition.After,
                                                                                null );
                        finallyBlock = context.InstructionBlock.AddChildBlock( null, NodePosition.After,
                                                                               null );
                        faultBlock = context.InstructionBlock.AddChildBlock( null, NodePosition.After, null );
                        mainlineBlock.AddExceptionHandlerFinally( finallyBlock, NodePosition.After, null );
                    }
                    else
                    {
                        mainlineBlock = context.InstructionBlock.AddChildBlock( null,
                                                                                NodePosition.After,
                                                                                null );
                        finallyBlock = null;
                        faultBlock = null;
                    }
                    // Locals defined below, such as the oldBinding and handler variables, are
                    // added to this body, so localsinit is switched on for it.
                    mainlineBlock.MethodBody.MaxStack = -1;
                    mainlineBlock.MethodBody.InitLocalVariables = true;

                    InstructionSequence body = mainlineBlock.AddInstructionSequence( null, NodePosition.After,
                                                                                     null );
                    // Everything emitted from here up to the Leave instruction goes into the
                    // mainline block, and inside the protected region when one exists.
                    writer.AttachInstructionSequence( body );
                    
                    // Stores advice arguments into a local variable.

                    MethodMappingWriter methodMappingWriter = methodMapping.CreateWriter();
                    // Both locals start as null and are filled by EmitStoreAdviceArgsToLocal
                    // through its ref parameters; aspectArgsLocal is loaded right after that call
                    // returns.
                    ILocalStorage aspectArgsLocal = null;
                    ILocalStorage oldBindingLocal = null;
                    // Holds the TypedBinding value that is in place before the advice runs, so the
                    // finally block can write it back.
                    LocalVariableSymbol oldBindingVariable = context.InstructionBlock.DefineLocalVariable( parent.assets.EventBindingType,
                                                                                                           DebuggerSpecialNames.GetVariableSpecialName(context.InstructionBlock.Domain, "oldBinding", DebuggerSpecialVariableKind.ShortLived ));
                    ILocalStorage handlerVariable = methodMappingWriter.MethodMapping.DefineLocalStorage(
                        parent.assets.DelegateType, context.InstructionBlock, "handler", true );

                    // In a binding handler the delegate comes from the Handler context item.
                    // Otherwise it is argument 0 of the accessor; under EventBindingMethodMapping
                    // that argument becomes the handler parameter cast to the event type.
                    if( methodMapping.AvailableContextItems.Contains( MethodMappingContextItem.Handler ) )
                    {
                        methodMappingWriter.EmitStoreContextItemIntoLocal(
                            MethodMappingContextItem.Handler, writer, handlerVariable );
                    }
                    else
                    {
                        handlerVariable.EmitStore( writer,
                                                   delegate(InstructionWriter w)
                                                   {
                                                       methodMappingWriter.EmitLoadArgument( 0, w );
                                                   } );
                    }

                    ArgumentsWriter argumentsWriter = ArgumentsWriter.GetArgumentsWriter(methodMapping, 1, 0);
                    // The binding type's singleton field is instantiated with the current generic
                    // map, so generic declaring types reference the right closed instance.
                    IField tbf = bindingTypeBuilder.SingletonField.GetGenericInstance(methodMapping.GenericMap);

                    // The get and set builder flags are the inverse of the AlwaysGetBuilderFalse
                    // and AlwaysSetBuilderFalse bits. The last argument lets the builder load the
                    // handler delegate from the local defined above, and the binding handler's
                    // mapping is passed only when one was created.
                    parent.adviceArgsBuilder.EmitStoreAdviceArgsToLocal(AspectWeaverInstance, writer, argumentsWriter,
                                                                        methodMappingWriter,
                                                                        bindingHandlerRedirect != null ? bindingHandlerRedirect.MethodMapping : null,
                                                                        (advice & EventInterceptionAdviceOptimizations.AlwaysGetBuilderFalse) == 0, (advice & EventInterceptionAdviceOptimizations.AlwaysSetBuilderFalse) == 0,
                                                                        targetEvent, targetEvent,
                                                                        targetEvent.DeclaringType.
                                                                            GetGenericInstance(
                                                                                context.MethodMapping.GenericMap),
                                                                        ref aspectArgsLocal, ref oldBindingLocal, 
                                                                        oldBindingVariable,
                                                                        bindingHandlerConstructor, parent.assets.EventInterceptionArgsTypedBindingField,
                                                                        tbf,
                                                                        handlerVariable.EmitLoad );

                    // Invoke the handler.
                    if( !targetHandler.IsStatic )
                    {
                        // An instance advice method needs the aspect runtime instance on the stack
                        // before the args object; a static one receives only the args.
                        AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, methodMappingWriter );
                    }

                    aspectArgsLocal.EmitLoad( writer );
                    // The advice method gets a single argument, the aspect args object stored
                    // above.
                    writer.EmitInstructionMethod( targetHandler.GetCallOpCode(), targetHandler );

                    // If required, get return value.
                    if( context.ReturnValueVariable != null )
                    {
                        // The advice's result is read back through ReturnValue as an object and
                        // converted to the type of the accessor's return local before it is
                        // stored.
                        aspectArgsLocal.EmitLoad( writer );
                        writer.EmitInstructionMethod( OpCodeNumber.Call, parent.assets.EventInterceptionArgsReturnValueGetter );
                        writer.EmitConvertFromObject( context.ReturnValueVariable.LocalVariable.Type );
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, context.ReturnValueVariable );
                    }

                    if( finallyBlock != null )
                    {
                        // Leave exits the protected region to a fresh sequence in the block placed
                        // after the finally; the writer then switches to the finally block.
                        writer.EmitBranchingInstruction( OpCodeNumber.Leave, faultBlock.AddInstructionSequence( null, NodePosition.After, null ) );

                        writer.DetachInstructionSequence();

                        InstructionSequence finallySequence = finallyBlock.AddInstructionSequence( null, NodePosition.After, null );
                        writer.AttachInstructionSequence( finallySequence );

                        

                        // Copies values from the advice arguments back into ref and out
                        // parameters, which is one of the two reasons the finally block exists.
                        if( methodMapping.MethodMappingInformation.HasByRefParameter )
                            argumentsWriter.EmitRestoreOutputArguments( methodMappingWriter, writer );

                        if( bindingHandlerIsExpectingArgs )
                        {
                            // Writes the value saved in oldBinding back into the args object's
                            // TypedBinding field, undoing the assignment made while the advice
                            // args were stored.
                            aspectArgsLocal.EmitLoad( writer );
                            writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, oldBindingVariable);
                            writer.EmitInstructionField( OpCodeNumber.Stfld,
                                                         parent.assets.EventInterceptionArgsTypedBindingField );
                        }
                        writer.EmitInstruction( OpCodeNumber.Endfinally );
                    }

                    writer.DetachInstructionSequence();
                }

                // Runs after the writer is released and wraps the accessor's method body with a
                // finally through the project's debugger extensibility service.
                parent.AspectInfrastructureTask.Project.GetService<IDebuggerExtensibilityService>( true ).WrapTrampolineWithFinally( context.InstructionBlock.MethodBody.Method );
            }


       

            /// <summary>
            /// Adds a virtual method named methodName to the binding type and returns what the
            /// caller needs to redirect the accessor body into it. Add and remove get (instance,
            /// handler, aspectArgs) and return void, while fire gets (instance, handler, arguments,
            /// aspectArgs) and returns object. The body is an entry nop, an empty handler block and
            /// a leave block that returns.
            /// </summary>
            private RedirectInfo ImplementBindingHandler(BindingTypeBuilder bindingTypeBuilder,
                                                         MethodSemantics semantic,
                                                         string methodName, InstructionWriter instructionWriter,
                                                         MethodMapping methodMapping)
            {
                TypeDefDeclaration bindingType = bindingTypeBuilder.Type;

                // A method with this name already exists on the shared binding type, so there is
                // nothing to build; the caller then terminates the pipeline.
                if (bindingType.Methods.GetOneByName(methodName) != null)
                    return null;

                ModuleDeclaration module = bindingType.Module;

                MethodDefDeclaration implMethod = new MethodDefDeclaration();
                implMethod.Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.Virtual;
                implMethod.Name = methodName;
                implMethod.CallingConvention = CallingConvention.HasThis;
                bindingType.Methods.Add(implMethod);

                int pindex = 0;
                // pindex counts declared parameters from 0; with the implicit this, instance is IL
                // argument 1 and handler is argument 2.
                ParameterDeclaration instanceParameter = new ParameterDeclaration(pindex, "instance", new PointerTypeSignature(module.Cache.GetIntrinsic(IntrinsicType.Object), true));
                implMethod.Parameters.Add(instanceParameter);
                pindex++;

                ParameterDeclaration handlerParameter = new ParameterDeclaration(pindex, "handler", parent.assets.DelegateType);
                implMethod.Parameters.Add(handlerParameter);
                pindex++;

                ArgumentsWriter methodMappingWriter;
                IMethodSignature methodSignature;

                if (semantic == MethodSemantics.Fire)
                {
                    // Fire returns object so the delegate's return value can be passed back boxed,
                    // or as null when the delegate returns void.
                    implMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter(module.Cache.GetIntrinsic(IntrinsicType.Object));

                    ParameterDeclaration argumentsParameter = new ParameterDeclaration(pindex, "arguments",
                                                                                       module.Cache.GetType(typeof(Arguments)));
                    implMethod.Parameters.Add(argumentsParameter);
                    pindex++;

                    // The signature comes from the original mapping and is remapped to the binding
                    // type's generic parameters; its return type is used below for the return
                    // local.
                    methodSignature =
                        new MethodSignature(methodMapping.MethodSignature, 1, 0).MapGenericArguments(
                            bindingTypeBuilder.CurrentToBindingGenericMap);
                    methodMappingWriter = ArgumentsWriter.GetArgumentsWriter(methodMapping, methodSignature);
                    // Argument loads in the fire handler read from the boxed arguments parameter,
                    // which is IL argument 3 and has the Arguments type.
                    methodMappingWriter.SetLoadArgumentsAction(
                    delegate(InstructionWriter writer)
                    {
                        writer.EmitInstructionParameter(OpCodeNumber.Ldarg, argumentsParameter);
                    }, argumentsParameter.ParameterType);
                }
                else
                {
                    implMethod.ReturnParameter =
                        ParameterDeclaration.CreateReturnParameter(
                            module.Cache.GetIntrinsic(IntrinsicType.Void));
                    // Add and remove handlers have no extra arguments parameter, so a
                    // zero-argument writer is used and methodSignature stays null.
                    methodMappingWriter = ArgumentsWriter.GetZeroArgumentsWriter(methodMapping);
                    methodSignature = null;
                }

                // aspectArgs comes after arguments when there is one, so it is IL argument 4 for
                // fire and 3 for add and remove, which matches the loads in
                // EventBindingMethodMapping.Writer.
                ParameterDeclaration aspectArgsParameter = new ParameterDeclaration(pindex, "aspectArgs", module.Cache.GetIntrinsic(IntrinsicType.Object));
                implMethod.Parameters.Add(aspectArgsParameter);

                implMethod.MethodBody = new MethodBodyDeclaration();
                implMethod.MethodBody.RootInstructionBlock = implMethod.MethodBody.CreateInstructionBlock();

                // begin
                InstructionBlock entryBlock = implMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
                InstructionSequence entrySequence = entryBlock.AddInstructionSequence(null, NodePosition.After, null);
                instructionWriter.AttachInstructionSequence(entrySequence);
                instructionWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Binding);
                instructionWriter.EmitInstruction(OpCodeNumber.Nop);
                instructionWriter.DetachInstructionSequence();

                // Create the method mapping.
                MethodMapping newMethodMapping = new EventBindingMethodMapping(methodMapping, null,
                                                                               methodMappingWriter, parent.assets,
                                                                               targetEvent
                                                                                   .EventType.MapGenericArguments(
                                                                                       methodMapping.GenericMap),
                                                                               semantic);

                // Invoke the custom handler.
                InstructionBlock handlerBlock = implMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
                InstructionBlock leaveBlock = implMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After, null);
                InstructionSequence leaveSequence = leaveBlock.AddInstructionSequence(null, NodePosition.After, null);
                instructionWriter.AttachInstructionSequence(leaveSequence);

                LocalVariableSymbol returnVariable = null;

                if (semantic == MethodSemantics.Fire)
                {
                    // Reads the return type of the event delegate's Invoke. A non-void result is
                    // loaded from the return local and boxed, while a void delegate returns null.
                    if (!targetEvent.EventType.GetTypeDefinition(BindingOptions.Default).Methods.GetOneByName("Invoke").ReturnParameter.ParameterType.IsIntrinsic(IntrinsicType.Void))
                    {
                        returnVariable = implMethod.MethodBody.RootInstructionBlock.DefineLocalVariable(methodSignature.ReturnType, DebuggerSpecialNames.GetReturnValueVariableName(targetEvent.Domain));
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, returnVariable);
                        instructionWriter.EmitConvertToObject(methodSignature.ReturnType);
                    }
                    else
                    {
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                    }
                }

                instructionWriter.EmitInstruction(OpCodeNumber.Ret);
                instructionWriter.DetachInstructionSequence();


                // returnVariable is null for add, remove and void-returning fire handlers.
                return new RedirectInfo(handlerBlock, leaveSequence, newMethodMapping, returnVariable);
            }


            #region Nested type: EventBindingMethodMapping

            /// <summary>
            /// Maps argument and context-item loads inside a generated binding handler onto its
            /// parameters, offering the advice args and the EventInfo as context items.
            /// </summary>
            private class EventBindingMethodMapping : InterceptionMethodMapping
            {
                private readonly ITypeSignature eventType;
                private readonly Assets assets;
                private readonly MethodSemantics semantic;

                public EventBindingMethodMapping(MethodMapping baseMethodMapping,
                                                 GenericMap? reverseGenericMap,
                                                 ArgumentsWriter argumentsWriter, Assets assets,
                                                 ITypeSignature eventType, MethodSemantics semantic)
                    : base(baseMethodMapping, reverseGenericMap, argumentsWriter, MethodMappingContextItem.EventInterceptionAdviceArgs,
                           MethodMappingContextItem.EventInfo,
                           assets.EventInterceptionArgsImplType, assets.EventInterceptionArgsGetEventMethod, 
                           assets.EventInfoType)
                {
                    this.eventType = eventType;
                    this.semantic = semantic;
                    this.assets = assets;
                }

                /// <summary>
                /// Supplies a writer that knows the handler method's parameter layout instead of
                /// the original accessor's.
                /// </summary>
                public override MethodMappingWriter CreateWriter()
                {
                    return new Writer(this);
                }

                #region Nested type: Writer

                private class Writer : InterceptionMethodMapping.Writer
                {
                    private readonly EventBindingMethodMapping parent;

                    public Writer(EventBindingMethodMapping parent)
                        : base(parent)
                    {
                        this.parent = parent;
                    }

                    /// <summary>
                    /// Argument 0 is the delegate taken from IL argument 2, the handler parameter,
                    /// and cast to the event type. Higher indexes exist only for fire and shift
                    /// down by one into the arguments writer, so index 2 reads item 1.
                    /// </summary>
                    public override void EmitLoadArgument(int index, InstructionWriter instructionWriter)
                    {
                        if (index == 0)
                        {
                            instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_2 );
                            instructionWriter.EmitInstructionType( OpCodeNumber.Castclass, this.parent.eventType );
                        }
                        else
                        {
                            if (parent.semantic != MethodSemantics.Fire)
                                throw new ArgumentOutOfRangeException("index");

                            parent.ArgumentsWriter.EmitLoadArgument(index-1, instructionWriter);
                        }
                    }

                    public override void EmitLoadArgumentAddress( int index, InstructionWriter instructionWriter )
                    {
                        // Only arguments from index 1 have an address, and only in fire handlers;
                        // argument 0 is a casted delegate with no storage of its own.
                        if (index <= 0)
                            throw new ArgumentOutOfRangeException("index");

                        if (parent.semantic != MethodSemantics.Fire)
                            throw new InvalidOperationException();

                        parent.ArgumentsWriter.EmitLoadArgumentAddress(index-1, instructionWriter);
                    }

                    public override void EmitStoreByRefArgument(int index, Action<InstructionWriter> getValueAction,
                                                                InstructionWriter instructionWriter)
                    {
                        // By-ref stores are not available through this mapping and always throw.
                        throw new NotSupportedException();
                    }

                    public override void EmitStoreContextItemIntoLocal(MethodMappingContextItem methodMappingContextItem,
                                                                       InstructionWriter instructionWriter,
                                                                       ref ILocalStorage local, out bool mayBeNull)
                    {
                        // When no local is given, EventInfo gets a local of type EventInfo; any
                        // other item gets the base class's context-item storage.
                        if (local == null)
                            local = methodMappingContextItem == MethodMappingContextItem.EventInfo
                                        ? MethodMapping.DefineLocalStorage(parent.assets.EventInfoType, instructionWriter.MethodBody.RootInstructionBlock, null, true)
                                        : CreateContextItemStorage(methodMappingContextItem, instructionWriter);

                        if (methodMappingContextItem == MethodMappingContextItem.EventInterceptionAdviceArgs)
                        {
                            local.EmitStore(instructionWriter, delegate(InstructionWriter writer)
                                                                   {
                                                                       // aspectArgs is IL argument 4 in a fire handler and
                                                                       // 3 in add and remove handlers, because fire has the
                                                                       // extra arguments parameter; the value is cast to
                                                                       // the Impl type.
                                                                       if (parent.semantic == MethodSemantics.Fire)
                                                                           writer.EmitInstructionByte( OpCodeNumber.Ldarg_S, 4 );
                                                                       else
                                                                           writer.EmitInstructionByte( OpCodeNumber.Ldarg_S, 3 );
                                                                       writer.EmitInstructionType(OpCodeNumber.Castclass, parent.assets.EventInterceptionArgsImplType);
                                                                   });
                            mayBeNull = false;
                        }
                        else if (methodMappingContextItem == MethodMappingContextItem.EventInfo)
                        {
                            // The EventInfo is read from the same aspectArgs parameter by calling
                            // get_Event on it after the cast.
                            local.EmitStore(instructionWriter, delegate(InstructionWriter writer)
                            {
                                                                       if (parent.semantic == MethodSemantics.Fire)
                                                                           writer.EmitInstructionByte(OpCodeNumber.Ldarg_S, 4);
                                                                       else
                                                                           writer.EmitInstructionByte(OpCodeNumber.Ldarg_S, 3);
                                                                       writer.EmitInstructionType(OpCodeNumber.Castclass, parent.assets.EventInterceptionArgsImplType);
                                                                       writer.EmitInstructionMethod(OpCodeNumber.Callvirt, parent.assets.EventInterceptionArgsGetEventMethod);
                                                                   });
                            mayBeNull = false;
                        }
                        else
                        {
                            // Only the advice args and EventInfo context items are offered;
                            // anything else throws.
                            throw new ArgumentOutOfRangeException("methodMappingContextItem");
                        }
                       
                    }
                }

                #endregion
            }

            #endregion
        }


        /// <summary>
        /// Advice method for the add accessor; it is turned into a concrete method with GetInstance
        /// for the aspect type, and its name appears in the display name.
        /// </summary>
        private readonly GenericMethodReference addHandler;

        /// <summary>
        /// Flags that can make Implement skip the advice call (AlwaysProceedFalse) or turn off
        /// getting or setting the builder.
        /// </summary>
        private readonly EventInterceptionAdviceOptimizations addAdviceOpt;

        private readonly GenericMethodReference removeHandler;

        private readonly EventInterceptionAdviceOptimizations removeAdviceOpt;

        private readonly GenericMethodReference fireHandler;

        private readonly EventInterceptionAdviceOptimizations fireAdviceOpt;

        /// <summary>
        /// Shared per module through module.Cache, as set in the constructor.
        /// </summary>
        private readonly Assets assets;
        private readonly EventInterceptionAdviceArgsBuilder adviceArgsBuilder;

        public EventInterceptionTransformation( AspectWeaver aspectWeaver,
                                                GenericMethodReference addHandler,
                                                EventInterceptionAdviceOptimizations addAdviceOpt,
                                                GenericMethodReference removeHandler,
                                                EventInterceptionAdviceOptimizations removeAdviceOpt,
                                                GenericMethodReference fireHandler,
                                                EventInterceptionAdviceOptimizations fireAdviceOpt)
            : base(aspectWeaver)
        {
            ModuleDeclaration module = AspectInfrastructureTask.Project.Module;
            
            // Cached per module, so the reflection lookups in Assets run once no matter how many
            // events are intercepted.
            assets = module.Cache.GetItem<Assets>( delegate { return new Assets(module); } );


            this.fireAdviceOpt = fireAdviceOpt;
            this.fireHandler = fireHandler;
            this.removeAdviceOpt = removeAdviceOpt;
            this.removeHandler = removeHandler;
            this.addAdviceOpt = addAdviceOpt;
            this.addHandler = addHandler;

            
            this.adviceArgsBuilder = new EventInterceptionAdviceArgsBuilder(AspectWeaverTask);

            // Declares that this transformation runs custom code and changes control flow.
            this.Effects.Add( "Custom" );
            this.Effects.Add( "ChangeControlFlow" );
        }

        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance,  EventDeclaration targetEvent )
        {
            // Uses the aspect's weaving symbol attributes for all three accessors; the other
            // overload lets each accessor have its own.
            var attr = aspectWeaverInstance.GetWeavingSymbolAttributes();
            
            return
                new EventInterceptionTransformationInstance(this, aspectWeaverInstance, targetEvent, attr, attr, attr );
        }

        public AspectWeaverTransformationInstance CreateInstance( AspectWeaverInstance aspectWeaverInstance, EventDeclaration targetEvent, SymJoinPointAttributes adderSymAttributes, SymJoinPointAttributes removerSymAttributes, SymJoinPointAttributes invokerSymAttributes )
        {
            return new EventInterceptionTransformationInstance( this, aspectWeaverInstance, targetEvent, adderSymAttributes, removerSymAttributes, invokerSymAttributes );
        }

        /// <summary>
        /// Builds a description such as "Intercepted by advice A, B" from the advice names.
        /// MethodSemantics.None lists all three accessors, while a specific semantic lists only its
        /// own advice.
        /// </summary>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append( "Intercepted by advice " );

            bool comma = false;

            if( semantic == MethodSemantics.None || semantic == MethodSemantics.AddOn )
            {
                AddHandlerDisplayName( stringBuilder, addAdviceOpt, addHandler, ref comma );
            }

            if ( semantic == MethodSemantics.None || semantic == MethodSemantics.RemoveOn )
            {
                AddHandlerDisplayName( stringBuilder, removeAdviceOpt, removeHandler, ref comma );
            }

            if ( semantic == MethodSemantics.None || semantic == MethodSemantics.Fire )
            {
                AddHandlerDisplayName( stringBuilder, fireAdviceOpt, fireHandler, ref comma );
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Appends the advice name, preceded by ", " once a name has already been written. Advice
        /// whose flags include AlwaysProceedFalse is left out, and it does not set comma either.
        /// </summary>
        private static void AddHandlerDisplayName(StringBuilder stringBuilder, EventInterceptionAdviceOptimizations opt, 
                                                  GenericMethodReference method, ref bool comma)
        {
            if ((opt & EventInterceptionAdviceOptimizations.AlwaysProceedFalse) == 0)
            {
                if (comma)
                {
                    stringBuilder.Append(", ");
                }
                else
                {
                    comma = true;
                }

                stringBuilder.Append(method.Method.Name);
            }
        }
    }
}
