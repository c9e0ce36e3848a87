/*
 * Weaves method interception by turning each target method's body into a call to the aspect's
 * invoke handler and moving the original body into a generated binding class. The transformation
 * is built once per aspect weaver from its advices. It gets its per-module type and member lookups
 * through the module cache, and each aspect instance gets a transformation instance that carries
 * the handler method to call. Implement first builds the binding type and its Invoke method, with
 * a skipping nop, an empty implementation block and a return sequence. It then emits the new
 * target body: optional creation of an advice-args object, the aspect instance, the advice
 * parameters, the handler call and the storing of the return value. Where arguments must be
 * restored, that body sits inside a try/finally. Last, Implement registers a redirection so that
 * the original body lands in the binding's implementation block.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Internals;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AdviceParameterBindings;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Represents a transformation that can add "OnMethodInvoke" advices.
    /// </summary>
    internal class MethodInterceptionTransformation : InterceptionTransformation
    {
        /// <summary>
        /// Transformation instance.
        /// </summary>
        private class MethodInterceptionTransformationInstance : InterceptionTransformationInstance
        {
            /// <summary>
            /// Gives access to the state shared by every instance of this transformation: the
            /// assets, advices, optimization flags and advice-args builder.
            /// </summary>
            private readonly MethodInterceptionTransformation parent;
            /// <summary>
            /// The advice method that is actually called. When it is built by the first
            /// CreateInstance overload, it already carries the aspect type's generic context.
            /// </summary>
            private readonly GenericMethodReference handlerMethod;

            public MethodInterceptionTransformationInstance(
                MethodInterceptionTransformation parent,
                AspectWeaverInstance aspectWeaverInstance,
                SymJoinPointAttributes symJoinPointAttributes,
                GenericMethodReference handlerMethod
                )
                : base(parent, aspectWeaverInstance, symJoinPointAttributes)
            {
                this.parent = parent;
                this.handlerMethod = handlerMethod;
            }

            public override MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement,
                MethodSemantics semantic)
            {
                // We only need the binding type because is has generic method parameters for further optimization.

                return MethodBodyTransformationOptions.UseBindingType;
            }


            /// <summary>
            /// Emits all code for one target method in a fixed order. The binding class and its
            /// Invoke method come first, because the advice-args builder and the redirection both
            /// need bindingMethodMapping. The target body follows, and the redirection is added
            /// last. The debugger try/finally wrapping happens after the instruction writer has
            /// been disposed.
            /// </summary>
            public override void Implement(MethodBodyTransformationContext context)
            {
                // Starts as the root block of the target body, but is replaced by a protected
                // child block when a try/finally is needed.
                InstructionBlock currentBlock = context.InstructionBlock;
                MethodMapping methodMapping = context.MethodMapping;
                MethodDefDeclaration targetMethod = (MethodDefDeclaration) context.TargetElement;

                AddSymJoinPoint(context);

                AdviceGroup adviceGroup = this.parent.advices.AdviceGroup;

                AdviceInfo adviceInfo = this.parent.advices.OnInvoke.AdviceInfo;

                // True when the advice takes the args object as a parameter. This decides whether
                // the args object is created, whether the oldBinding local exists, and where the
                // return value is read from after the call.
                bool hasLegacyParameter = this.parent.advices.OnInvoke.HasLegacyParameter;

                AdviceParameterBindingStateBag adviceParameterBindingStateBag;

                // Set only in the non-legacy, non-void case when the advice declares a ReturnValue
                // parameter; otherwise both stay null.
                ReturnValueAdviceParameterBinding? returnValueAdviceParameterBinding = null;
                object? returnValueAdviceParameterBindingState = null;

                // With no advice group the state bag keeps its default value; it is still used
                // later, but only when adviceInfo is not null.
                if (adviceGroup != null)
                {
                    adviceParameterBindingStateBag = adviceGroup.CreateAdviceParameterBindingInstances();
                }
                else
                {
                    adviceParameterBindingStateBag = default;
                }

                // Arguments are treated as by-ref only when the legacy args parameter exists and
                // the method mapping can supply the method-interception advice args context item.
                bool useRefArguments = hasLegacyParameter &&
                                       context.MethodMapping.AvailableContextItems.Contains(
                                           MethodMappingContextItem.MethodInterceptionAdviceArgs);

                InstructionBlock? finallyBlock;
                InstructionBlock? leaveTargetBlock;

                // Because && binds tighter than ||, a finally is needed in three cases: by-ref
                // args, a by-ref parameter, or an instance method of a value type. For example, a
                // static method with an out parameter gets the finally, while an instance method
                // of a class with no by-ref parameters and no legacy args gets none.
                if (useRefArguments ||
                    methodMapping.MethodMappingInformation.HasByRefParameter ||
                    methodMapping.IsValueType &&
                    !methodMapping.MethodMappingInformation.IsStatic
                   )
                {
                    // The new child becomes the try body. finallyBlock and leaveTargetBlock are
                    // added after it as siblings, so the Leave emitted later jumps past the
                    // handler.
                    currentBlock = currentBlock.AddChildBlock(null);

                    finallyBlock = context.InstructionBlock.AddChildBlock(null);
                    leaveTargetBlock = context.InstructionBlock.AddChildBlock(null);

                    // Makes finallyBlock the handler of currentBlock, so the restore code emitted
                    // into it runs even when the handler call throws.
                    currentBlock.AddExceptionHandlerFinally(finallyBlock);
                }
                else
                {
                    finallyBlock = null;
                    leaveTargetBlock = null;
                }

                // The writer is a pooled instance, and disposing it at the end of this block
                // releases it. Every sequence attached below must be detached before that.
                using (InstructionWriter writer = InstructionWriter.GetInstance())
                {
                    ModuleDeclaration module = context.BindingsContainerType.Module;

                    // Prepare the method that will perform the interception.
                    
                    ArgumentsWriter origArgumentsWriter = ArgumentsWriter.GetArgumentsWriter(methodMapping);
                    // Picks between the non-generic binding and args types and their generic
                    // forms, which take the return type as their single type argument.
                    bool voidOnInvoke = methodMapping.MethodSignature.ReturnType.IsIntrinsic(IntrinsicType.Void);


                    ITypeSignature? genericArg;
                    IField bindingField;
                    ITypeSignature bindingClassType;
                    IType directInstance;
                    BindingTypeBuilder bindingType;


                    if (voidOnInvoke)
                    {
                        // Void methods use the non-generic MethodBinding constructor, with an
                        // empty generic map and no generic argument.
                        IGenericMethodDefinition ctor = this.parent.assets.MethodBindingConstructor;
                        
                        bindingClassType = ctor.DeclaringType;
                        bindingType = OtherBindingTypeBuilder.CreateBindingType(context,
                            ((MethodDefDeclaration) context.OriginalTargetElement!).Name, ctor,
                            GenericMap.Empty);
                        bindingField = this.parent.assets.MethodInterceptionArgsImplTypedBindingField;
                        directInstance = this.parent.assets.MethodInterceptionArgsImplType;
                        genericArg = null;
                    }
                    else
                    {
                        ITypeSignature returnType = methodMapping.MethodSignature.ReturnType;

                        // Pointer return types cannot be generic arguments, so a method returning
                        // int* is bound as if it returned IntPtr.
                        if (returnType.IsPointer(false))
                        {

                            // G<void*> does not compile in C#, so convert to native int
                            returnType = module.Cache.GetIntrinsic(IntrinsicType.IntPtr);
                        }
                        
                        // The single-argument map instantiates the generic binding and args types.
                        // For example, a method returning int yields MethodBinding<int> and
                        // MethodInterceptionArgsImpl<int>.TypedBinding.
                        GenericMap genericMap = new( module, new []{ returnType });

                        IGenericMethodDefinition ctor = this.parent.assets.MethodBindingGenericConstructor;
                        
                        // When the method has a return type, generate a generic binding class.
                        bindingType = OtherBindingTypeBuilder.CreateBindingType(context,
                            ((IMethod) context.OriginalTargetElement!).Name, ctor, genericMap);

                        // The return type expressed in the binding type's own generic context. For
                        // a method T Get<T>(), this becomes the binding's type parameter instead
                        // of the method's.
                        genericArg = returnType.MapGenericArguments(bindingType.CurrentToBindingGenericMap);

                        // The binding type as seen from the target method's context, used as the
                        // type of the oldBinding local.
                        bindingClassType = ((IGenericTypeDefinition)ctor.DeclaringType).GetGenericInstance(genericMap);
                        
                        bindingField =
                            this.parent.assets.MethodInterceptionArgsImplGenericTypedBindingField.GetGenericInstance(
                                genericMap );

                        // Built from genericArg and not from genericMap, because this type is used
                        // inside Invoke, where the binding's generic parameters apply.
                        directInstance =
                            this.parent.assets.MethodInterceptionArgsImplGenericType.GetGenericInstance(
                                new GenericMap( module, new[] { genericArg } ) );
                    }

                    TypeDefDeclaration bindingClass = bindingType.Type;

                    // The target signature remapped into the binding's generics, so that arguments
                    // written inside Invoke have types valid in that class.
                    IMethodSignature sigInvoke = methodMapping.MethodSignature.MapGenericArguments(bindingType.CurrentToBindingGenericMap);

                    ArgumentsWriter bindingArgumentsWriter =
                        ArgumentsWriter.GetArgumentsWriter(methodMapping, sigInvoke);

                    // Invoke is a virtual instance method. Its three parameters are added below in
                    // positions 0, 1 and 2, and that order must match the position numbers given
                    // to each ParameterDeclaration.
                    MethodDefDeclaration methodInvoke = new()
                    {
                        Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family |
                                     MethodAttributes.HideBySig | MethodAttributes.Virtual,
                        Name = "Invoke",
                        CallingConvention = CallingConvention.HasThis
                    };

                    bindingClass.Methods.Add(methodInvoke);
                    CompilerGeneratedAttributeHelper.AddAttributes(methodInvoke);

                    if (voidOnInvoke)
                    {
                        methodInvoke.ReturnParameter =
                            ParameterDeclaration.CreateReturnParameter(module.Cache.GetIntrinsic(IntrinsicType.Void));
                    }
                    else
                    {
                        // For non-void methods Invoke returns genericArg, which is the same type
                        // as the return-value local defined further down.
                        methodInvoke.ReturnParameter = ParameterDeclaration.CreateReturnParameter(genericArg);
                    }

                    // Add instance parameter
                    ParameterDeclaration instanceParam = new(0, "instance",
                        new PointerTypeSignature(module.Cache.GetIntrinsic(IntrinsicType.Object), true));
                    methodInvoke.Parameters.Add(instanceParam);

                    // Add array parameter
                    ParameterDeclaration argumentsParameter =
                        new(1, "arguments", module.Cache.GetType(typeof(Arguments)));
                    methodInvoke.Parameters.Add(argumentsParameter);

                    ParameterDeclaration aspectArgsParameter =
                        new(2, "aspectArgs", module.Cache.GetIntrinsic(IntrinsicType.Object));
                    methodInvoke.Parameters.Add(aspectArgsParameter);

                    // The root block of Invoke gets three children in order: skipping,
                    // implementation and action. The order matters because the redirected body
                    // lands in the middle one, and control then falls through to the action
                    // sequence.
                    methodInvoke.MethodBody = new MethodBodyDeclaration();
                    methodInvoke.MethodBody.RootInstructionBlock =
                        methodInvoke.MethodBody.CreateInstructionBlock();

                    // Tell the debugger about the binding method.
                    if (targetMethod.Module == methodInvoke.Module)
                    {
                        IDebuggerExtensibilityService debugEnrichmentService =
                            this.parent.AspectInfrastructureTask.Project
                                .GetService<IDebuggerExtensibilityService>(true);

                        debugEnrichmentService.SetBindingMethod(targetMethod, methodInvoke);
                    }

                    // Set emitter of original arguments for the binding method.
                    bindingArgumentsWriter.SetLoadArgumentsAction(delegate(InstructionWriter instructionWriter)
                    {
                        instructionWriter.EmitInstructionParameter(
                            OpCodeNumber.Ldarg,
                            argumentsParameter);
                    }, module.Cache.GetType(typeof(Arguments)));

                    // Links the target mapping, the binding generic map, the Invoke argument
                    // writer and the concrete args type. It is used both by the args builder and
                    // by the redirection.
                    MethodInterceptionMethodMapping bindingMethodMapping
                        = new(methodMapping, bindingType.CurrentToBindingGenericMap, bindingArgumentsWriter,
                            directInstance, this.parent.assets);

                    // Emit the skipping instruction sequence.
                    InstructionBlock skippingBlock =
                        methodInvoke.MethodBody.RootInstructionBlock.AddChildBlock(null);

                    // A lone nop marked with the binding sequence point, placed before the
                    // original body inside Invoke.
                    InstructionSequence skippingSequence = skippingBlock.AddInstructionSequence()!;
                    writer.AttachInstructionSequence(skippingSequence);
                    writer.EmitSymbolSequencePoint(SymbolSequencePoint.Binding);
                    writer.EmitInstruction(OpCodeNumber.Nop);
                    writer.DetachInstructionSequence();

                    // Emit the implementation instruction block.
                    InstructionBlock implementationBlock = methodInvoke.MethodBody.RootInstructionBlock.AddChildBlock(null);
                    InstructionBlock actionBlock =
                        methodInvoke.MethodBody.RootInstructionBlock.AddChildBlock(null);

                    // Runs after the original body in Invoke: it loads the return-value local when
                    // there is one, then returns.
                    InstructionSequence actionSequence = actionBlock.AddInstructionSequence()!;
                    writer.AttachInstructionSequence(actionSequence);
                    writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);


                    LocalVariableSymbol? returnValueVariableSymbol;

                    if (!voidOnInvoke)
                    {
                        // The local uses the debugger's special return-value name and has the
                        // binding-context return type. It is also handed to the redirection so
                        // that the original body's return value ends up in it.
                        returnValueVariableSymbol = methodInvoke.MethodBody.RootInstructionBlock.DefineLocalVariable(
                            genericArg!,
                            DebuggerSpecialNames.GetReturnValueVariableName(methodInvoke.Domain));

                        writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc,
                            returnValueVariableSymbol);
                    }
                    else
                    {
                        returnValueVariableSymbol = null;
                    }

                    writer.EmitInstruction(OpCodeNumber.Ret);
                    writer.DetachInstructionSequence();

                    // Emit the body of the OnInvoke method - the injected code.

                    currentBlock.MethodBody.MaxStack = -1;
                    // Makes all locals of the target body zero-initialized, including the
                    // oldBinding local and the args locals declared below.
                    currentBlock.MethodBody.InitLocalVariables = true;

                    InstructionSequence initialSequence = currentBlock.AddInstructionSequence()!;
                    writer.AttachInstructionSequence(initialSequence);

                    // Writer for the target-side mapping, used to load the aspect field and to
                    // build the args object in the target body.
                    MethodMappingWriter mappingWriter = methodMapping.CreateWriter();

                    // Create MethodInterceptionArgs and store it to a local.
                    ITypeSignature constructorParameterType = methodMapping.MethodSignature.ReturnType;

                    IField? returnValueField = null;
                    IMethod? constructorMethod = null;

                    // Create and optionally store the arguments object.
                    if (hasLegacyParameter)
                    {
                        // Construct the generic instance of MethodInterceptionArgsImpl or MethodInterceptionArgsImpl<T>, depending on whether that method returns something.

                        if (voidOnInvoke)
                        {
                            // Construct instance of MethodInterceptionArgsImpl with parameterless constructor.

                            constructorMethod = module.FindMethod(this.parent.assets.MethodInterceptionArgsImplType, ".ctor");
                        }
                        else
                        {
                            // Construct instance of MethodInterceptionArgsImpl<T> with returnValueType as the generic type.

                            if (constructorParameterType.IsPointer(false))
                            {

                                // G<void*> does not compile in C#, so convert to native int
                                constructorParameterType = module.Cache.GetIntrinsic(IntrinsicType.IntPtr);
                            }

                            GenericMap constructorGenericMap = new(module, new[] { constructorParameterType });

                            // For a method returning string, this resolves
                            // MethodInterceptionArgsImpl<string>..ctor, and TypedReturnValue is
                            // read from the same instantiation after the call.
                            constructorMethod =
                                module.FindMethod(this.parent.assets.MethodInterceptionArgsImplGenericType, ".ctor")
                                    .GetGenericInstance(constructorGenericMap);


                            // MethodInterceptionArgs.TypedReturnValue{T}.
                            returnValueField =
                                module.FindField(this.parent.assets.MethodInterceptionArgsImplGenericType,
                                        "TypedReturnValue")
                                    .GetGenericInstance(constructorGenericMap);
                        }
                    }

                    // Pass the SetReturnValue advice argument.
                    else if (!voidOnInvoke && adviceInfo != null)
                    {
                        // Create an argument BindReturnValue if there is one.

                        AdviceParameterBinding[] returnValueBindings = adviceInfo.GetParameters(typeof(ReturnValueAttribute));
                        // Only the first binding is used. It is initialized against the target
                        // body with its own state from the bag, and more than one binding is
                        // rejected with an assertion.
                        if (returnValueBindings.Length > 0)
                        {
                            returnValueAdviceParameterBinding = (ReturnValueAdviceParameterBinding) returnValueBindings[0];
                            returnValueAdviceParameterBindingState = adviceParameterBindingStateBag.GetState<ReturnValueAttribute>();
                            returnValueAdviceParameterBinding.Initialize( 
                                methodMapping, context.InstructionBlock.MethodBody, returnValueAdviceParameterBindingState );
                            
                            if (returnValueBindings.Length != 1)
                            {
                                throw new AssertionFailedException();
                            }
                        }
                    }

                    // Create argument variables if needed.
                    ILocalStorage? oldArguments = null;
                    ILocalStorage? newArguments = null;
                    LocalVariableSymbol? oldBindingVariable = null;
                    
                    if (hasLegacyParameter)
                    {
                        // Declare OldBinding variable.
                        oldBindingVariable = currentBlock.DefineLocalVariable(bindingClassType,
                            DebuggerSpecialNames.GetDeclarationSpecialName(
                                $"oldBinding",
                                displayName: null,
                                kind: DebuggerSpecialDeclarationKind.Other));

                        // The target method instantiated with the context's generic map, so the
                        // args object refers to the concrete method and declaring type.
                        var onInvokeMethodInstance = targetMethod.GetGenericInstance(context.MethodMapping.GenericMap.Translate(targetMethod.Module));

                        // Each flag is true unless its optimization bit is set. For example, if
                        // onInvokeMethodOpt contains LoadOriginalArguments, the first flag is
                        // false and the original arguments are not loaded into the args object.
                        this.parent.adviceArgsBuilder.EmitStoreAdviceArgsToLocal(this.AspectWeaverInstance, writer,
                            origArgumentsWriter, mappingWriter, bindingMethodMapping,
                            (this.parent.onInvokeMethodOpt & MethodInterceptionAdviceOptimizations.LoadOriginalArguments) == 0,
                            (this.parent.onInvokeMethodOpt & MethodInterceptionAdviceOptimizations.LoadOriginalMethod) == 0,
                            (MetadataDeclaration) onInvokeMethodInstance,
                            context.OriginalTargetElement,
                            onInvokeMethodInstance.DeclaringType,
                            ref oldArguments,
                            ref newArguments,
                            oldBindingVariable,
                            constructorMethod!,
                            bindingField,
                            bindingType.SingletonField.GetGenericInstance(bindingType.BindingToCalledGenericMap),
                            null
                        );
                    }

                    // Emit advice.

                    // The aspect object.

                    if (!this.parent.onInvokeMethod.Method.IsStatic)
                    {
                        this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer, mappingWriter);
                    }

                    // The args object is pushed next, as the argument that follows the aspect
                    // instance.
                    if (hasLegacyParameter)
                    {
                        oldArguments!.EmitLoad(writer);
                    }

                    // Emit emitter of parameter bindings
                    AdviceParameterBindingEmitContext advictParameterBindingContext = new AdviceParameterBindingEmitContext
                    {
                        AspectWeaverInstance = AspectWeaverInstance,
                        TargetDeclaration = targetMethod,
                        OriginalTargetDeclaration = context.OriginalTargetElement!,
                        InstructionWriter = writer,
                        MethodMappingWriter = mappingWriter,
                        BindingField = bindingType.SingletonField
                    };

                    // Pushes the values of any remaining advice parameters, in the order
                    // adviceInfo defines, before the call.
                    if ( adviceInfo != null )
                    {
                        adviceParameterBindingStateBag.EmitLoadParameters( adviceInfo, advictParameterBindingContext );
                    }

                    // The call opcode comes from the handler method itself. The handler is
                    // instantiated with the target context's generic map, so generic aspects and
                    // generic targets resolve to concrete members.
                    writer.EmitInstructionMethod(
                        this.handlerMethod.Method.GetCallOpCode(),
                        this.handlerMethod.GetInstance(module, context.MethodMapping.GenericMap));

                    // After the call, the value for a non-void method is stored into the target's
                    // return variable. It comes from the ReturnValue binding when there is one,
                    // otherwise from the args object's TypedReturnValue.
                    if (!voidOnInvoke)
                    {
                        if (returnValueAdviceParameterBinding != null)
                        {
                            returnValueAdviceParameterBinding.EmitLoadValue(writer, returnValueAdviceParameterBindingState!);
                            writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc,
                                context.ReturnValueVariable!);
                        }
                        else if (hasLegacyParameter)
                        {
                            oldArguments!.EmitLoad(writer);
                            writer.EmitInstructionField(OpCodeNumber.Ldfld, returnValueField!);
                            writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc,
                                context.ReturnValueVariable!);
                        }
                        else
                        {
                            // Reached when a non-void method has neither a ReturnValue binding nor
                            // a legacy args parameter.
                            throw new AssertionFailedException();
                        }
                    }

                    // Emit the epilog instructions.
                    if (finallyBlock != null)
                    {
                        // The leave target is an empty sequence in the block after the handler, so
                        // the protected region exits cleanly after the return value has been
                        // stored.
                        InstructionSequence leaveSequence = leaveTargetBlock!.AddInstructionSequence()!;
                        writer.EmitBranchingInstruction(OpCodeNumber.Leave,
                            leaveSequence);
                        writer.DetachInstructionSequence();

                        // The finally restores arguments and the args object state through the
                        // builder, using the oldBinding local and the AdviceArgs.Instance getter.
                        InstructionSequence finallySequence = finallyBlock.AddInstructionSequence()!;
                        writer.AttachInstructionSequence(finallySequence);
                        writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                        this.parent.adviceArgsBuilder.EmitRestoreAdviceArgs( writer, origArgumentsWriter, mappingWriter, bindingMethodMapping,
                            useRefArguments, oldArguments, newArguments, bindingField, new LocalVariableStorage( oldBindingVariable ),
                            this.parent.assets.MethodInterceptionArgsGetInstance );

                        writer.EmitInstruction(OpCodeNumber.Endfinally);
                    }

                    // Write all remaining instructions and detach from the InstructionWriter.
                    writer.DetachInstructionSequence();

                    // Add an instruction redirection.
                    MethodBodyTransformationRedirection redirection = new(
                        implementationBlock,
                        actionSequence,
                        bindingMethodMapping,
                        returnValueVariableSymbol
                    );

                    context.AddRedirection(redirection);
                }

                // Add try...finally block around the invocation to keep the debugger trick working
                this.parent.AspectInfrastructureTask.Project
                    .GetService<IDebuggerExtensibilityService>(true)
                    .WrapTrampolineWithFinally(context.InstructionBlock.MethodBody.Method);
            }
        }

        /// <summary>
        /// Method-mapping class specific to MethodInterseption.
        /// </summary>
        private class MethodInterceptionMethodMapping : InterceptionMethodMapping
        {
            /// <summary>
            /// Passes to the base class the context items this mapping provides: the advice args
            /// and the MethodBase. It also passes the args type and the
            /// MethodInterceptionArgs.Method getter, typed as MethodBase.
            /// </summary>
            public MethodInterceptionMethodMapping(
                MethodMapping baseMethodMapping,
                GenericMap? directGenericMap,
                ArgumentsWriter argumentsWriter,
                ITypeSignature aspectArgsType,
                Assets assets )
                : base( baseMethodMapping, directGenericMap, argumentsWriter, MethodMappingContextItem.MethodInterceptionAdviceArgs,
                    MethodMappingContextItem.MethodBase, aspectArgsType, assets.MethodInterceptionArgsGetMethod,
                    baseMethodMapping.Module.Cache.GetType( typeof(MethodBase) ) )
            {
            }

            public override MethodMappingWriter CreateWriter()
            {
                // Supplies a writer bound to this mapping, so loads through it use the
                // binding-side context.
                return new Writer(this);
            }
        }

        /// <summary>
        /// Assets of the current <see cref="ModuleDeclaration"/>.
        /// </summary>
        private class Assets
        {
            public readonly IGenericMethodDefinition MethodBindingConstructor;
            public readonly IGenericMethodDefinition MethodBindingGenericConstructor;
            public readonly INamedType MethodInterceptionArgsImplType;
            public readonly IField MethodInterceptionArgsImplGenericTypedBindingField;
            public readonly IGenericTypeDefinition MethodInterceptionArgsImplGenericType;
            public readonly IMethod MethodInterceptionArgsGetMethod;
            public readonly IField MethodInterceptionArgsImplTypedBindingField;
            public readonly IMethod MethodInterceptionArgsGetInstance;


            public Assets(ModuleDeclaration module)
            {
                INamedType methodInterceptionArgsType = (INamedType) module.FindType(typeof(MethodInterceptionArgs));
                // Getter of the Method property, handed to the interception mapping as the way to
                // reach the MethodBase.
                MethodInterceptionArgsGetMethod = module.FindMethod(methodInterceptionArgsType, "get_Method");


                // MethodBinding constructors.
                INamedType bindingType = (INamedType) module.FindType(typeof(MethodBinding));
                MethodBindingConstructor = module.FindMethod(bindingType, ".ctor");

                IGenericTypeDefinition genericBindingType = (IGenericTypeDefinition) module.FindType(typeof(MethodBinding<>));
                MethodBindingGenericConstructor = module.FindMethod(genericBindingType, ".ctor");

                // MethodInterceptionArgsImpl.
                MethodInterceptionArgsImplType = (INamedType) module.FindType(typeof(MethodInterceptionArgsImpl));
                // TypedBinding exists on both the non-generic and the generic args types; the
                // generic one is instantiated per return type in Implement.
                MethodInterceptionArgsImplTypedBindingField = module.FindField(MethodInterceptionArgsImplType, "TypedBinding");

                MethodInterceptionArgsImplGenericType = (IGenericTypeDefinition) module.FindType(typeof(MethodInterceptionArgsImpl<>));
                MethodInterceptionArgsImplGenericTypedBindingField = module.FindField(MethodInterceptionArgsImplGenericType, "TypedBinding");

                // AdviceArgs.Instance.
                MethodInterceptionArgsGetInstance = module.FindMethod((INamedType) module.FindType(typeof(AdviceArgs)),
                    "get_Instance");
            }
        }

        private readonly Assets assets;

        private readonly GenericMethodReference onInvokeMethod;
        private readonly MethodInterceptionAdviceOptimizations onInvokeMethodOpt;

        private readonly MethodInterceptionAdvices advices;
        private readonly MethodInterceptionAdviceArgsBuilder adviceArgsBuilder;

        /// <summary>
        /// The nested braces limit the scope of the module local to the part that records effects
        /// and loads assets.
        /// </summary>
        public MethodInterceptionTransformation(AspectWeaver parentAspectWeaver, ref MethodInterceptionAdvices advices)
            : base(parentAspectWeaver)
        {
            {
                ModuleDeclaration module = AspectInfrastructureTask.Project.Module;

                // Declare the effects of this transformation
                Effects.Add("ChangeControlFlow");
                // Declares that this transformation changes control flow and has custom effects.
                Effects.Add("Custom");

                // Collect assets.
                this.assets = module.Cache.GetItem(() => new Assets(module));
            }

            this.onInvokeMethod = advices.OnInvoke.Method;
            this.advices = advices;
            // Reinterprets the advice's legacy parameter optimizations as interception flags;
            // Implement tests them bit by bit.
            this.onInvokeMethodOpt = (MethodInterceptionAdviceOptimizations) advices.OnInvoke.LegacyParameterOptimizations;

            this.adviceArgsBuilder = new MethodInterceptionAdviceArgsBuilder(this.AspectWeaverTask);
        }

        /// <summary>
        /// Translates the advice's generic map into this module and then applies the aspect type's
        /// generic context. A generic aspect therefore calls its advice on the closed aspect type.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance,
            SymJoinPointAttributes symJoinPointAttributes)
        {
            // The advice of a generic aspect class is called on the type of the aspect instance (e.g. CacheResultAspect<object>).
            GenericMethodReference onInvoke = this.advices.OnInvoke.Method;
            ModuleDeclaration module = AspectInfrastructureTask.Project.Module;
            return new MethodInterceptionTransformationInstance(this, aspectWeaverInstance, symJoinPointAttributes, 
                new GenericMethodReference(onInvoke.Method, onInvoke.GenericMap.Translate(module).Apply(aspectWeaverInstance.AspectType.GetGenericContext().Translate(module))));
        }

        /// <summary>
        /// Uses the given handler exactly as passed, with no translation of its generic map.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance,
            SymJoinPointAttributes symJoinPointAttributes, GenericMethodReference handlerMethod)
        {
            return new MethodInterceptionTransformationInstance(this, aspectWeaverInstance, symJoinPointAttributes, 
                handlerMethod);
        }

        public override string GetDisplayName(MethodSemantics semantic)
        {
            // Uses the invariant culture, so an advice named OnInvoke always shows as "Intercepted
            // by OnInvoke".
            return string.Format(CultureInfo.InvariantCulture, "Intercepted by {0}", this.onInvokeMethod.Method.Name);
        }
    }
}
