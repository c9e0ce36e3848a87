/*
 * Weaves method interception by moving the target method's body into a generated binding type's
 * Invoke method. The original body is replaced by code that builds the interception args, calls
 * the aspect's handler method with them, and copies the typed return value back. The outer class
 * holds per-transformation state: the handler method, the optimization flags and the resolved
 * runtime references. It creates one nested instance per aspect weaver instance, whose Implement
 * emits both bodies and registers the redirection. A nested mapping tells advice code how to reach
 * the args object and the called method from inside the binding.
 */
using System;
using System.Linq;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.Reflection;
using System.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.AspectInfrastructure.Collections;
using PostSharp.Aspects;
using PostSharp.Sdk.Collections;
using PostSharp.Reflection;
using PostSharp.Aspects.Internals;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Transformation that redirects the body of a method to the interception handler of an aspect.
    /// </summary>
    /// <remarks>
    /// A binding type is generated for each intercepted method; its <c>Invoke</c> method receives the
    /// original method body, and the original method is replaced by a call to the handler method.
    /// </remarks>
    internal class MethodInterceptionTransformation : InterceptionTransformation
    {
        /// <summary>
        /// Runtime type, constructor and field references resolved for the module.
        /// </summary>
        private readonly Assets assets;
        /// <summary>
        /// Aspect method invoked in place of the original body; it receives the interception args
        /// object.
        /// </summary>
        private readonly GenericMethodReference handlerMethod;
        /// <summary>
        /// Optimization flags; only ProxyElided is read, and it decides the boolean passed when the
        /// advice args are stored.
        /// </summary>
        private readonly MethodInterceptionAdviceOptimizations adviceMethodOpt;
        /// <summary>
        /// Emits the code that creates the interception args, fills them and stores them in a local
        /// before the handler call.
        /// </summary>
        private readonly MethodInterceptionAdviceArgsBuilder adviceArgsBuilder;

        /// <summary>
        /// Declares this transformation's effects and resolves the shared assets once per
        /// construction. The args builder is tied to the weaver task.
        /// </summary>
        public MethodInterceptionTransformation(AspectWeaver parentAspectWeaver, 
                                                GenericMethodReference handlerMethod,
                                                MethodInterceptionAdviceOptimizations adviceMethodOpt )
            : base(parentAspectWeaver)
        {
            ModuleDeclaration module = this.AspectInfrastructureTask.Project.Module;
            // Effect names let the infrastructure see that this transformation changes control
            // flow and does custom work on the target.
            this.Effects.Add("ChangeControlFlow");
            this.Effects.Add("Custom");
            // Assets are requested from the module cache with a factory delegate instead of being
            // resolved directly here.
            this.assets = module.Cache.GetItem( () => new Assets(module) );
            this.handlerMethod = handlerMethod;
            this.adviceMethodOpt = adviceMethodOpt;
            this.adviceArgsBuilder = new MethodInterceptionAdviceArgsBuilder(this.AspectWeaverTask);
        }

        /// <summary>
        /// Each aspect weaver instance gets its own transformation instance, which does the actual
        /// weaving in Implement.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance(AspectWeaverInstance aspectWeaverInstance)
        {
            return new MethodInterceptionTransformationInstance(this, aspectWeaverInstance);
        }

        /// <summary>
        /// The semantic argument is ignored; the label always names the handler method, for example
        /// "Intercepted by OnInvoke".
        /// </summary>
        public override string GetDisplayName(MethodSemantics semantic)
        {
            return string.Format("Intercepted by {0}", this.handlerMethod.Method.Name);
        }

        /// <summary>
        /// Per-aspect-instance half of the transformation. It emits the interception code into the
        /// target method and the binding type.
        /// </summary>
        private class MethodInterceptionTransformationInstance : InterceptionTransformationInstance
        {
            private readonly MethodInterceptionTransformation parent;

            public MethodInterceptionTransformationInstance( 
                MethodInterceptionTransformation parent,
                AspectWeaverInstance aspectWeaverInstance)
                : base(parent, aspectWeaverInstance)
            {
                this.parent = parent;
            }

            public override MethodBodyTransformationOptions GetOptions(
                MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                // We need a binding with the exact type in order to access the wrapped method directly
                // using the 'call' opcode without generic helpers.
                return MethodBodyTransformationOptions.UseBindingType;
            }

            /// <summary>
            /// Emits code in two places: the binding's Invoke method, which later receives the
            /// original body, and the target method's new body. The target's new body creates the
            /// args, calls the handler, reads the typed return value and, inside a finally when
            /// needed, writes state back. At the end it registers the redirection that connects the
            /// two.
            /// </summary>
            public override void Implement(
                PostSharp.Sdk.AspectInfrastructure.MethodBodyTransformationContext context )
            {
                InstructionBlock initialBlock = context.InstructionBlock;
                MethodMapping initialMapping = context.MethodMapping;
                MethodDefDeclaration targetMethod = (MethodDefDeclaration)context.TargetElement;

                // Registers a symbol join point for the target method before any instruction is
                // written.
                this.AddSymJoinPoint(context);

                // True when code running inside the binding needs the advice args object. The
                // finally block then restores the previous binding into it.
                bool requireAspectArgs = context.MethodMapping.AvailableContextItems.Contains(MethodMappingContextItem.MethodInterceptionAdviceArgs);

                InstructionBlock returnValueBlock, finallyBlock;
                // A try/finally is needed when the binding must be restored, when by-ref arguments
                // must be copied back, or when an instance method on a value type must have its
                // possibly modified instance copied back. Static methods and reference types skip
                // the last case.
                if (requireAspectArgs || initialMapping.MethodMappingInformation.HasByRefParameter 
                    || (initialMapping.IsValueType && !initialMapping.MethodMappingInformation.IsStatic) )
                {
                    // initialBlock becomes a fresh child so that only the new code is protected,
                    // with the finally block and the block after the try as its siblings.
                    initialBlock = initialBlock.AddChildBlock(null, NodePosition.After);
                    finallyBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After);
                    returnValueBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After);
                    // The finally handler covers initialBlock, so write-back runs even when the
                    // handler throws.
                    initialBlock.AddExceptionHandlerFinally(finallyBlock, NodePosition.After);
                }
                else
                {
                    // Null blocks later signal that no Leave or finally code is emitted.
                    returnValueBlock = null;
                    finallyBlock = null;
                }
                    
                using (InstructionWriter writer = new InstructionWriter())
                {
                    // Build the type of the argument.
                    ModuleDeclaration module = context.BindingsContainerType.Module;
                    // Loads the target method's arguments from its own parameters, for building
                    // the args object and for the by-ref write-back.
                    ArgumentsWriter sourceParameters = ArgumentsWriter.GetArgumentsWriter(initialMapping.MethodSignature);
                    // The void and non-void paths differ in binding base type, args type and
                    // return-value plumbing.
                    bool voidReturnType = IntrinsicTypeSignature.Is(initialMapping.MethodSignature.ReturnType, IntrinsicType.Void);

                    IGenericMethodDefinition constructor;
                    ITypeSignature bindingType;
                    BindingTypeInfo bindingInfo;
                    IField returnValueField;
                    IType argsType;
                    ITypeSignature typedValueType;
                    // Void methods use the non-generic MethodBinding and
                    // MethodInterceptionArgsImpl, so no typed return value exists.
                    if ( voidReturnType )
                    {
                        constructor = this.parent.assets.MethodBindingConstructor;
                        bindingType = constructor.DeclaringType;

                        bindingInfo = this.CreateBindingType(
                            context,
                            ((MethodDefDeclaration) context.OriginalTargetElement).Name,
                            constructor,
                            GenericMap.Empty );

                        returnValueField = this.parent.assets.MethodInterceptionArgsImplTypedBindingField;
                        argsType = this.parent.assets.MethodInterceptionArgsImplType;
                        typedValueType = null;
                    }
                    else
                    {
                        // Create a new generic binding type.
                        ITypeSignature initialReturnType = initialMapping.MethodSignature.ReturnType;
                        // Pointer types cannot be generic arguments in the CLR, so a
                        // native-pointer return type is carried as IntPtr. For example, an int*
                        // return becomes MethodBinding<IntPtr>.
                        if ( initialReturnType.BelongsToClassification( TypeClassifications.NativePointer ) )
                            initialReturnType = module.Cache.GetIntrinsic( IntrinsicType.IntPtr );
                        GenericMap initialBindingMap = new GenericMap( new ITypeSignature[] { initialReturnType }, null );
                   
                        constructor = this.parent.assets.MethodBindingGenericConstructor;
                        bindingInfo = this.CreateBindingType(
                            context,
                            ((IMethod) context.OriginalTargetElement).Name,
                            constructor,
                            initialBindingMap);

                        // Return type as seen from inside the binding type, whose generic
                        // parameters may differ from the target's.
                        typedValueType = initialReturnType.MapGenericArguments(bindingInfo.CurrentToBindingGenericMap);

                        // The base binding type closed over the return type, used for the local
                        // that holds the previous binding.
                        bindingType = ((IGenericTypeDefinition)constructor.DeclaringType).GetGenericInstance(initialBindingMap);
                        returnValueField = this.parent.assets.MethodInterceptionArgsImplGenericTypedBindingField.GetGenericInstance(initialBindingMap);
                        // Args type is closed over the binding-side return type, while
                        // returnValueField uses the target-side map.
                        argsType = this.parent.assets.MethodInterceptionArgsImplGenericType.GetGenericInstance(new GenericMap(new ITypeSignature[]{typedValueType}, null));
                    }

                    TypeDefDeclaration typeDef = bindingInfo.Type;

                    IMethodSignature mappedInitialSignature = initialMapping.MethodSignature.MapGenericArguments(
                        bindingInfo.CurrentToBindingGenericMap);
                    // Same arguments as the target method, but mapped into the binding's generic
                    // context, and later read from the Arguments object.
                    ArgumentsWriter bindingParameters = ArgumentsWriter.GetArgumentsWriter(mappedInitialSignature);

                    // Define the binding's callee method.
                    MethodDefDeclaration calleeMethod = new MethodDefDeclaration
                    {
                        Attributes = MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                        Name = "Invoke",
                        CallingConvention = CallingConvention.HasThis
                    };
                    // Invoke is added to the generated binding type. Its signature is fixed:
                    // instance, arguments, aspectArgs, and the mapped return type.
                    typeDef.Methods.Add(calleeMethod);
                    if ( voidReturnType )
                        calleeMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter( module.Cache.GetIntrinsic( IntrinsicType.Void ) );
                    else
                        calleeMethod.ReturnParameter = ParameterDeclaration.CreateReturnParameter( typedValueType );
                   
                    // Insert the 1st parameter = instance.
                    ParameterDeclaration instanceParameter = new ParameterDeclaration(0, "instance", new PointerTypeSignature(module.Cache.GetIntrinsic(IntrinsicType.Object), true));
                    calleeMethod.Parameters.Add(instanceParameter);

                    // Insert the 2nd parameter = arguments.
                    ParameterDeclaration argumentsParameter = new ParameterDeclaration(1, "arguments", module.Cache.GetType(typeof(Arguments)));
                    calleeMethod.Parameters.Add(argumentsParameter);

                    // Insert the 3rd parameter = aspectArgs.
                    ParameterDeclaration aspectArgsParameter = new ParameterDeclaration(2, "aspectArgs", module.Cache.GetIntrinsic(IntrinsicType.Object));
                    calleeMethod.Parameters.Add(aspectArgsParameter);

                    calleeMethod.MethodBody = new MethodBodyDeclaration();
                    calleeMethod.MethodBody.RootInstructionBlock = calleeMethod.MethodBody.CreateInstructionBlock();
                    // Inside Invoke, argument reads go through the Arguments parameter rather than
                    // method parameters, because Invoke has none of the original ones.
                    bindingParameters.SetLoadArgumentsAction(
                        delegate(InstructionWriter methodBodywriter)
                        {
                            methodBodywriter.EmitInstructionParameter(OpCodeNumber.Ldarg, argumentsParameter);
                        }, 
                        module.Cache.GetType(typeof(Arguments)));

                    // Mapping used while the original body runs inside Invoke. It exposes the args
                    // object and the MethodBase through the aspectArgs parameter.
                    InterceptionMethodMapping bindingMethodMapping = new MethodInterceptionMethodMapping(
                        initialMapping,
                        bindingInfo.CurrentToBindingGenericMap,
                        bindingParameters,
                        argsType,
                        this.parent.assets);

                    // Two blocks are kept apart so the redirection can place declarations before
                    // the code sequence, which ends the method.
                    InstructionBlock bindingDeclarationBlock = calleeMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After);
                    InstructionBlock bindingCodeBlock = calleeMethod.MethodBody.RootInstructionBlock.AddChildBlock(null, NodePosition.After);

                    // This sequence is handed to the redirection registered at the end. It holds
                    // the epilogue that returns the typed return value.
                    InstructionSequence bindingCodeBlockSequenceNode = bindingCodeBlock.AddInstructionSequence(null, NodePosition.After);
                    writer.AttachInstructionSequence(bindingCodeBlockSequenceNode);
                    writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                    LocalVariableSymbol returnValueVariable;
                    if (voidReturnType)
                    {
                        returnValueVariable = null;
                    }
                    else
                    {
                        // Receives the return value of the redirected body. The epilogue loads it
                        // for ret, and it is also passed to the redirection.
                        returnValueVariable = calleeMethod.MethodBody.RootInstructionBlock.DefineLocalVariable(typedValueType, DebuggerSpecialNames.ReturnValueVariableName);
                        writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, returnValueVariable );
                    }
                   
                    // Detaching here lets the same writer be reused for the target method's body.
                    writer.EmitInstruction(OpCodeNumber.Ret);
                    writer.DetachInstructionSequence();

                    // We emit a method body that initializes the binding.
                    initialBlock.MethodBody.MaxStack = -1;
                    // The target method now declares locals such as the old binding, so locals are
                    // zero-initialized.
                    initialBlock.MethodBody.InitLocalVariables = true;
                    InstructionSequence initialBlockSequenceNode = initialBlock.AddInstructionSequence(null, NodePosition.After);
                    writer.AttachInstructionSequence(initialBlockSequenceNode);
                    writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                    // Writer through which the target's own arguments, instance and aspect fields
                    // are loaded or stored.
                    MethodMappingWriter mappingWriter = initialMapping.CreateWriter();

                    ITypeSignature returnMarshalType = initialMapping.MethodSignature.ReturnType;

                    IField returnValueTypedField;
                    IMethod createArgsMethod;
                    if (voidReturnType)
                    {
                        returnValueTypedField = null;
                        createArgsMethod = module.FindMethod(
                            parent.assets.MethodInterceptionArgsImplType,
                            ".ctor");
                    }
                    else
                    {
                        // Same IntPtr substitution as for the binding type, applied to the
                        // target-side signature. This keeps the args constructor and
                        // TypedReturnValue types consistent with the binding.
                        if (returnMarshalType.BelongsToClassification(TypeClassifications.NativePointer))
                            returnMarshalType = module.Cache.GetIntrinsic(IntrinsicType.IntPtr);

                        GenericMap returnMarshalMap = new GenericMap(new ITypeSignature[] { returnMarshalType }, null);
                        createArgsMethod = module.FindMethod(
                            this.parent.assets.MethodInterceptionArgsImplGenericType,
                            ".ctor").GetGenericInstance(returnMarshalMap);
                        // Field read after the handler returns, to copy the typed result into the
                        // context's return variable.
                        returnValueTypedField = module.FindField(
                            this.parent.assets.MethodInterceptionArgsImplGenericType,
                            "TypedReturnValue").GetGenericInstance(returnMarshalMap);
                    }

                    LocalVariableSymbol argsVariable = null;

                    // Local of the base binding type, filled by the args builder. The finally
                    // block stores it back into the args object's TypedBinding field.
                    LocalVariableSymbol bindingVariable =
                        initialBlock.DefineLocalVariable(
                            bindingType,
                            DebuggerSpecialNames.GetDeclarationSpecialName(
                                "oldBinding", null, DebuggerSpecialDeclarationKind.Other));

                    // The target method closed over the current generic arguments, passed as the
                    // method the args object describes.
                    IMethod originalAspectCallMethod = targetMethod.GetGenericInstance(context.MethodMapping.GenericMap);

      
                    // Fills argsVariable (passed by ref and assigned by the builder) with a new
                    // args object. It uses the binding's singleton instance, closed over the
                    // binding-to-called map, as the binding to store in returnValueField. The
                    // fifth-from-last flag is true unless ProxyElided is set.
                    this.parent.adviceArgsBuilder.EmitStoreAdviceArgsToLocal(this.AspectWeaverInstance,
                                                          writer,
                                                          sourceParameters,
                                                          mappingWriter,
                                                          bindingMethodMapping,
                                                          (this.parent.adviceMethodOpt & MethodInterceptionAdviceOptimizations.ProxyElided) == 0,
                                                          (MetadataDeclaration) originalAspectCallMethod,
                                                          originalAspectCallMethod.DeclaringType,
                                                          ref argsVariable,
                                                          bindingVariable,
                                                          createArgsMethod,
                                                          returnValueField,
                                                          bindingInfo.SingletonField.GetGenericInstance(
                                                              bindingInfo.BindingToCalledGenericMap));

                    // Emit a call to the handler method.
                    if (!this.parent.handlerMethod.Method.IsStatic)
                        this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer, mappingWriter);

                    // The args object is the handler's only argument; for an instance handler the
                    // aspect instance was pushed before it.
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, argsVariable);

                    // Callvirt is used only when dispatch could actually vary: the handler is
                    // virtual, and neither it nor its declaring type is sealed. Otherwise a direct
                    // call is emitted.
                    writer.EmitInstructionMethod(
                        parent.handlerMethod.Method.IsVirtual && !parent.handlerMethod.Method.IsSealed
                            && !parent.handlerMethod.Method.DeclaringType.IsSealed
                                ? OpCodeNumber.Callvirt
                                : OpCodeNumber.Call, parent.handlerMethod.GetInstance(this.AspectWeaverInstance.AspectType));

                    // The handler communicates the result only through the args object, so the
                    // typed return value is read back from it.
                    if (!voidReturnType)
                    {
                        writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, argsVariable);
                        writer.EmitInstructionField(OpCodeNumber.Ldfld, returnValueTypedField);
                        writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, context.ReturnValueVariable);
                    }

                    // Only the try/finally path needs a Leave, because branching out of a
                    // protected block requires it.
                    if (finallyBlock != null)
                    {
                        // Leave the try block.
                        writer.EmitBranchingInstruction(
                            OpCodeNumber.Leave,
                            returnValueBlock.AddInstructionSequence(
                                null,
                                NodePosition.After
                                ));
                        // The try body ends here; further instructions belong to the finally
                        // block.
                        writer.DetachInstructionSequence();

                        // Emit the finally block.
                        InstructionSequence finallyBlockSequence = finallyBlock.AddInstructionSequence(null, NodePosition.After);
                        writer.AttachInstructionSequence(finallyBlockSequence);
                        writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                        // Store back unboxed arguments if necessary.
                        if (initialMapping.MethodMappingInformation.HasByRefParameter)
                            sourceParameters.EmitStoreByRefArguments(mappingWriter, writer);

                        // For an instance method on a value type, the instance held by the args
                        // object is copied back into the caller's instance. Any changes made
                        // through the args then survive.
                        if (initialMapping.IsValueType && !initialMapping.MethodMappingInformation.IsStatic)
                            mappingWriter.EmitStoreInstance(true, writer,
                                delegate(InstructionWriter w)
                                {
                                    w.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, argsVariable);
                                    w.EmitInstructionMethod(OpCodeNumber.Call, this.parent.assets.MethodInterceptionArgsGetInstance);
                                }
                                );

                        // Puts the binding saved in oldBinding back into the args object's
                        // TypedBinding field once the handler has finished.
                        if (requireAspectArgs)
                        {
                            writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, argsVariable);
                            writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, bindingVariable);
                            writer.EmitInstructionField(OpCodeNumber.Stfld, returnValueField);
                        }

                        // The finally sequence must end with endfinally for the handler to be
                        // valid IL.
                        writer.EmitInstruction(OpCodeNumber.Endfinally);
                    }

                    // Closes whichever sequence is still attached: the finally sequence, or the
                    // main sequence when there is no try/finally.
                    writer.DetachInstructionSequence();

                    // Register method body redirection.
                    MethodBodyTransformationRedirection bodyTransformation = new MethodBodyTransformationRedirection(
                        bindingDeclarationBlock,
                        bindingCodeBlockSequenceNode,
                        bindingMethodMapping,
                        returnValueVariable
                        );

                    // Handing over the redirection lets the infrastructure route the original body
                    // into Invoke, using the binding mapping and the return variable.
                    context.AddRedirection(bodyTransformation);
                }
            }

            
        }

        /// <summary>
        /// This method mapping declares that the advice arguments and the method can be extracted from a <see cref="MethodInterceptionArgs"/>.
        /// </summary>
        private class MethodInterceptionMethodMapping : InterceptionMethodMapping
        {
            /// <summary>
            /// Declares the args object as the MethodInterceptionAdviceArgs context item and the
            /// MethodBase as the MethodBase context item. The MethodBase is read from the args
            /// through the get_Method getter and typed as System.Reflection.MethodBase.
            /// </summary>
            public MethodInterceptionMethodMapping(MethodMapping baseMethodMapping, GenericMap? directGenericMap, ArgumentsWriter argumentsWriter, ITypeSignature aspectArgsType, Assets assets)
                : base(baseMethodMapping,
                       directGenericMap,
                       argumentsWriter,
                       MethodMappingContextItem.MethodInterceptionAdviceArgs,
                       MethodMappingContextItem.MethodBase,
                       aspectArgsType,
                       assets.MethodInterceptionArgsGetMethod,
                       baseMethodMapping.Module.Cache.GetType(typeof(MethodBase)))
            {
            }

            /// <summary>
            /// Supplies the nested Writer for this mapping, used when code is emitted against it.
            /// </summary>
            public override MethodMappingWriter CreateWriter()
            {
                return new Writer(this);
            }
        }

        /// <summary>
        /// Module-level references to the aspect runtime types and members that the woven code
        /// calls or reads.
        /// </summary>
        private class Assets
        {
            public readonly IType MethodBindingType;
            public readonly IGenericMethodDefinition MethodBindingConstructor;
            public readonly IGenericMethodDefinition MethodBindingGenericConstructor;
            public readonly IType MethodInterceptionArgsImplType;
            public readonly IField MethodInterceptionArgsImplGenericTypedBindingField;
            public readonly IGenericTypeDefinition MethodInterceptionArgsImplGenericType;
            public readonly IMethod MethodInterceptionArgsGetMethod;
            public readonly IField MethodInterceptionArgsImplTypedBindingField;
            public readonly IMethod MethodInterceptionArgsGetInstance;

            /// <summary>
            /// Resolves each reference by its runtime type and member name in the module. The
            /// generic and non-generic args types both expose a field named TypedBinding.
            /// </summary>
            public Assets(ModuleDeclaration module)
            {
                IType methodInterceptionArgsType = (IType)module.FindType(typeof(MethodInterceptionArgs));
                this.MethodInterceptionArgsGetMethod = module.FindMethod(methodInterceptionArgsType, "get_Method");

                this.MethodBindingType = (IType)module.FindType(typeof(MethodBinding));
                this.MethodBindingConstructor = module.FindMethod(this.MethodBindingType, ".ctor");

                IGenericTypeDefinition methodBindingGenericType = (IGenericTypeDefinition)module.FindType(typeof(MethodBinding<>));
                this.MethodBindingGenericConstructor = module.FindMethod(methodBindingGenericType, ".ctor");

                this.MethodInterceptionArgsImplType = (IType)module.FindType(typeof(MethodInterceptionArgsImpl));
                this.MethodInterceptionArgsImplTypedBindingField = module.FindField(this.MethodInterceptionArgsImplType, "TypedBinding");

                this.MethodInterceptionArgsImplGenericType = (IGenericTypeDefinition)module.FindType(typeof(MethodInterceptionArgsImpl<>));
                this.MethodInterceptionArgsImplGenericTypedBindingField = module.FindField(this.MethodInterceptionArgsImplGenericType, "TypedBinding");

                // Instance getter is taken from the AdviceArgs base type. The value-type
                // write-back uses it to read the possibly modified instance.
                this.MethodInterceptionArgsGetInstance = module.FindMethod(module.FindType(typeof(AdviceArgs)), "get_Instance");
            }

        }
    }
}
