/*
 * Chooses which transformation pipeline rewrites a method targeted by aspect transformations, and
 * provides a transformation instance that emits a call to an intercepted method. GetPipeline first
 * sends targets outside the project module to call-site transformation. It then combines the
 * options reported by each method body transformation to decide whether the body is moved,
 * modified in place or created. A body-less method may first receive a stub that throws
 * NotSupportedException. InvokeMethodInterception works inside a method body transformation:
 * Implement writes argument loading, the call, return value storage and a jump to the context's
 * leave target, wrapping the call in try/finally when arguments or a value-type instance must be
 * copied back.
 */
using System;
using System.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.AspectWeaving;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using PostSharp.Reflection;


namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines
{
    /// <summary>
    /// Base for pipelines that transform a method; its static GetPipeline picks the concrete
    /// pipeline for a given target and set of transformations.
    /// </summary>
    internal abstract class MethodTransformationPipeline : TransformationPipeline
    {
        protected MethodTransformationPipeline(AspectInfrastructureTask task) : base(task)
        {
        }


        /// <summary>
        /// Gets the concrete implementation of <see cref="MethodTransformationPipeline"/> that
        /// applies to a specified <see cref="DependencyTransformation"/>.
        /// </summary>
        /// <param name="semantic">Method of the property or the event against which the aspect is applied. <see cref="PostSharp.Sdk.CodeModel.TargetElements.Property"/>, <see cref="PostSharp.Sdk.CodeModel.TargetElements.Event"/> or <see cref="PostSharp.Sdk.CodeModel.TargetElements.Field"/>.</param>
        public static TransformationPipeline GetPipeline(AspectInfrastructureTask task, MetadataDeclaration targetElement, IDependencyTransformationInstance[] transformations, MethodSemantics semantic)
        {
            // Bodies of methods from another module cannot be rewritten here, so only their call
            // sites are transformed. Past this check the element is cast to MethodDefDeclaration,
            // and the cast throws for any other kind of element.
            if (targetElement.Module != task.Project.Module)
                return new MethodCallTransformationPipeline(task);

            MethodDefDeclaration targetMethod = (MethodDefDeclaration) targetElement;
            bool moveMethodBodyRequired = false;
            MethodBodyTransformationOptions methodBodyTransformationOptions = MethodBodyTransformationOptions.None;

            // Combines the options of every method body transformation into one set;
            // transformations that do not implement IMethodBodyTransformationInstance are skipped.
            foreach (IDependencyTransformationInstance transformation in transformations )
            {
                IMethodBodyTransformationInstance methodBodyTransformation = transformation as IMethodBodyTransformationInstance;
                if ( methodBodyTransformation == null )
                    // The specified transformation was not a method body transformation.
                    continue;

                MethodBodyTransformationOptions options = methodBodyTransformation.GetOptions(targetElement, semantic);

                // A move is forced when this transformation lacks StateMachineAware but one
                // processed before it had it. For options [StateMachineAware, None] the flag is
                // set at the second item. The accumulated set is tested before this item's options
                // are added to it.
                if (((options & MethodBodyTransformationOptions.StateMachineAware) == 0)
                    && ((methodBodyTransformationOptions & MethodBodyTransformationOptions.StateMachineAware) != 0))
                {
                    moveMethodBodyRequired = true;
                }

                methodBodyTransformationOptions |= options;
            }
            
            if (!moveMethodBodyRequired)
            {
                // Asks the compiler adapter service for the state machine kind of the target
                // method.
                StateMachineInfo stateMachineInfo = task.Project.GetService<ICompilerAdapterService>(true)
                    .GetStateMachineInfo(targetMethod);

                // If the method is not a state machine, but the transformation is state machine aware, we need to move it.
                if (stateMachineInfo.Kind == StateMachineKind.None &&
                    (methodBodyTransformationOptions & MethodBodyTransformationOptions.StateMachineAware) != 0)
                {
                    moveMethodBodyRequired = true;
                }
                else
                {
                    // Otherwise a move is needed only when some transformation asked for a binding
                    // type or a branch; this assignment may leave the flag false.
                    moveMethodBodyRequired =
                        ((methodBodyTransformationOptions & MethodBodyTransformationOptions.UseBindingType) != 0) ||
                        ((methodBodyTransformationOptions & MethodBodyTransformationOptions.CreateBranch) != 0);
                }
            }

            // A method with a body is moved or modified in place, depending on the flag computed
            // above.
            if (targetMethod.HasBody)
            {
                // This is a regular method.
                if (moveMethodBodyRequired)
                {
                    return new MoveMethodBodyTransformationPipeline(task);
                }
                else
                {
                    // Transmorphs a target element with a body.
                    return new ModifyMethodBodyTransformationPipeline(task);
                }
            }
            else
            {
                // This is not a regular method.
                
                bool hasOtherBodyTransformation = false;
                // Collects the options of body transformations already seen in this second pass. A
                // transformation without CreateMethodBody is accepted once an earlier one has
                // requested it.
                MethodBodyTransformationOptions previousOptions = MethodBodyTransformationOptions.None;
                
                foreach (IDependencyTransformationInstance transformation in transformations )
                {
                    IMethodBodyTransformationInstance methodBodyTransformation = transformation as IMethodBodyTransformationInstance;
                    if ( methodBodyTransformation == null )
                        // The specified transformation was not a method body transformation.
                        continue;
                    hasOtherBodyTransformation = true;

                    MethodBodyTransformationOptions options = methodBodyTransformation.GetOptions(targetElement, semantic);
                    // Reached only when neither this transformation nor any earlier one asks to
                    // create the body. For [A(CreateMethodBody), B(None)] the loop passes both and
                    // ends in CreateMethodBodyTransformationPipeline. For [B(None),
                    // A(CreateMethodBody)] it returns at B.
                    if ((options & MethodBodyTransformationOptions.CreateMethodBody) == 0 && 
                        (previousOptions & MethodBodyTransformationOptions.CreateMethodBody) == 0)
                    {
                        // An abstract method, or one that may have a body, gets a stub that throws
                        // NotSupportedException and is then handled like a regular method. Any
                        // other body-less method can only have its call sites transformed.
                        if ( targetMethod.IsAbstract || targetMethod.MayHaveBody )
                        {
                            // When a method body is required, 

                            // If the transformation does not want to create the body of the method, very few transformation pipelines are possible.
                            ImplementMethodThrowNotSupported( targetMethod );
                            if ( moveMethodBodyRequired )
                                return new MoveMethodBodyTransformationPipeline( task );
                            else
                                return new ModifyMethodBodyTransformationPipeline( task );
                        }
                        else
                        {
                            return new MethodCallTransformationPipeline(task);
                        }
                    }
                    previousOptions |= options;
                }

                // Reached when every body transformation was covered by CreateMethodBody. When
                // there is no body transformation at all, the generic pipeline is used.
                if ( hasOtherBodyTransformation )
                    // We don't have a method body, but at least one transformation instance requires the create of the method body.
                    return new CreateMethodBodyTransformationPipeline(task);
                else
                    return new GenericTransformationPipeline(task);
            }           
        }

        /// <summary>
        /// Turns a body-less method into an IL method whose body is newobj NotSupportedException()
        /// followed by throw. Abstract and PinvokeImpl are removed so the method may carry that
        /// body. The declaring type loses Abstract when it no longer has any abstract method. The
        /// method's own Abstract flag is cleared first, so the scan below does not count it.
        /// </summary>
        private static void ImplementMethodThrowNotSupported(MethodDefDeclaration method)
        {
            // Add a method body.
            method.Attributes &= ~( MethodAttributes.Abstract | MethodAttributes.PinvokeImpl );
            method.ImplementationAttributes = MethodImplAttributes.IL;
            method.MethodBody.RootInstructionBlock = method.MethodBody.CreateInstructionBlock();
            InstructionSequence thrownSequence =
                method.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);
            using (InstructionWriter writer = InstructionWriter.GetInstance())
            {
                writer.AttachInstructionSequence(thrownSequence);

                ConstructorInfo ctor = typeof(NotSupportedException).GetConstructor(Type.EmptyTypes); 
                ModuleDeclaration module = method.Module;
                // Resolves a reference to the parameterless NotSupportedException constructor
                // within the target module, going through the module's cache.
                IMethod ctorMethod = module.Cache.GetItem(() => module.FindMethod(ctor, BindingOptions.Default) );

                writer.EmitInstructionMethod(OpCodeNumber.Newobj, ctorMethod);
                writer.EmitInstruction(OpCodeNumber.Throw);

                // Ends writing to the sequence before the writer is disposed.
                writer.DetachInstructionSequence();
            }

            // Remove abstract modifier if any.
            if (method.DeclaringType.IsAbstract())
            {
                // A remaining abstract method keeps the type abstract, so the method returns
                // without touching the type's attributes.
                foreach (MethodDefDeclaration method2 in method.DeclaringType.Methods)
                {
                    if (method2.IsAbstract)
                        return;
                }

                // No abstract method found, so remove the Abstract modifier from the type.
                method.DeclaringType.Attributes &= ~TypeAttributes.Abstract;
            }
        }


        /// <summary>
        /// Method interception transformation instance.
        /// </summary>
        protected class InvokeMethodInterception : IMethodBodyTransformationInstance
        {
            /// <summary>
            /// Owning pipeline, used to reach the project's target framework when deciding whether
            /// to emit a tail prefix.
            /// </summary>
            private readonly MethodTransformationPipeline parent;

            /// <summary>
            /// Selects callvirt rather than call for the invocation. When false for an overridable
            /// method called from outside a derived type, Implement routes the call through a
            /// generated helper.
            /// </summary>
            private readonly bool virtualCall;
            /// <summary>
            /// Method to invoke; its static flag, parameter count and return type decide which
            /// instructions Implement emits.
            /// </summary>
            private readonly IGenericMethodDefinition method;
            /// <summary>
            /// Generic map from the method's declaring type to the target type, applied to cloned
            /// constraints, parameter types and the invoked generic instance.
            /// </summary>
            private readonly GenericMap declaringTypeToTargetTypeMap;
            /// <summary>
            /// Type that receives the generated helper method when one is needed.
            /// </summary>
            private readonly TypeDefDeclaration declaringType;


            /// <summary>
            /// Initializes the <see cref="InvokeMethodInterception"/> instance.
            /// </summary>
            public InvokeMethodInterception(MethodTransformationPipeline parent, bool virtualCall, IGenericMethodDefinition method, GenericMap declaringTypeToTargetTypeMap, TypeDefDeclaration declaringType)
            {
                // Stores the arguments as given, without validation.
                this.virtualCall = virtualCall;
                this.declaringTypeToTargetTypeMap = declaringTypeToTargetTypeMap;
                this.declaringType = declaringType;
                this.method = method;
                this.parent = parent;
            }

            /// <summary>
            /// Implements the invocation instruction.
            /// </summary>
            /// <param name="context">Context.</param>
            public void Implement(MethodBodyTransformationContext context)
            {
                // Emits the interception into context.InstructionBlock. It first chooses the
                // method to invoke, either the target or a generated helper. It then loads the
                // instance and arguments, makes the call, stores any return value and jumps to
                // context.LeaveBranchTarget. By-ref arguments or a value-type instance may be
                // written back in a finally handler.
                ModuleDeclaration module = context.InstructionBlock.MethodBody.Module;
                using (InstructionWriter writer = InstructionWriter.GetInstance())
                {
                    GenericMap methodMap;
                    IGenericMethodDefinition methodToInvoke;

                    // Takes the helper path only when the current body's type does not derive from
                    // the method's declaring type, no virtual call was requested, and the method
                    // is virtual and can still be overridden (neither it nor its type is sealed).
                    if (!context.InstructionBlock.MethodBody.Method.DeclaringType.IsDerivedFrom(
                            method.DeclaringType.GetTypeDefinition()) &&
                        !virtualCall && method.IsVirtual && !method.IsSealed && !method.DeclaringType.IsSealed)
                    {
                        // If the method was targeted by a virtual call and we do not call a virtual call,
                        // we have to build a new method that will actually make the virtual call.

                        MethodDefDeclaration calledMethod = method.GetMethodDefinition();
                        // The helper is private and static exactly when the called method is. Its
                        // unique name is built from the called method's name through the debugger
                        // special-name format.
                        MethodDefDeclaration newMethod = new MethodDefDeclaration()
                                                             {
                                                                 Name = declaringType.Methods.GetUniqueName(
                                                                     DebuggerSpecialNames.GetDeclarationSpecialName(calledMethod.Name + "{0}", null,
                                                                                                       DebuggerSpecialDeclarationKind.Other)),
                                                                 Attributes = MethodAttributes.Private |
                                                                              (calledMethod.Attributes & MethodAttributes.Static),
                                                                 CallingConvention = calledMethod.IsStatic ? CallingConvention.Default : CallingConvention.HasThis
                                                             };
                        // The helper is added to the type before its signature and body are built.
                        declaringType.Methods.Add(newMethod);

                        // Each generic parameter is cloned into the module and its constraints are
                        // remapped with the type map, so the helper keeps the called method's
                        // generic arity.
                        foreach (GenericParameterDeclaration genericParameter in calledMethod.GenericParameters)
                        {
                            GenericParameterDeclaration newParameter = genericParameter.Clone(module);
                            newMethod.GenericParameters.Add(newParameter);
                            newParameter.Constraints.AddRangeCloned(genericParameter.Constraints,
                                                                    declaringTypeToTargetTypeMap);
                        }

                        // Return and parameter types are translated into the module and mapped to
                        // the target type's generic arguments; parameters keep their ordinals and
                        // names.
                        newMethod.ReturnParameter =
                            ParameterDeclaration.CreateReturnParameter(
                                calledMethod.ReturnParameter.ParameterType.TranslateType(module).MapGenericArguments(
                                    declaringTypeToTargetTypeMap));
                        foreach (ParameterDeclaration parameter in calledMethod.Parameters)
                        {
                            ParameterDeclaration newParameter =
                                new ParameterDeclaration(parameter.Ordinal, parameter.Name,
                                                         parameter.ParameterType.TranslateType(module).
                                                             MapGenericArguments(declaringTypeToTargetTypeMap));
                            newMethod.Parameters.Add(newParameter);
                        }

                        newMethod.MethodBody.RootInstructionBlock = newMethod.MethodBody.CreateInstructionBlock();
                        InstructionSequence sequence =
                            newMethod.MethodBody.RootInstructionBlock.AddInstructionSequence(null, NodePosition.After, null);
                        writer.AttachInstructionSequence(sequence);

                        // Marks the forwarding code hidden so the debugger does not step through
                        // it.
                        writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                        // For an instance method, the helper forwards its own this as argument 0,
                        // ahead of the declared parameters.
                        if (!calledMethod.IsStatic)
                        {
                            writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                        }

                        foreach (ParameterDeclaration parameter in newMethod.Parameters)
                        {
                            writer.EmitInstructionParameter(OpCodeNumber.Ldarg, parameter);
                        }

                        // The tail prefix is added only when the context block is not protected
                        // and the target framework supports tail calls.
                        if (!context.InstructionBlock.IsProtected && !parent.Task.Project.TargetFramework.TailCallUnsupported)
                            writer.EmitPrefix(InstructionPrefixes.Tail);

                        // Calls the original method, translated into the module and instantiated
                        // with the type map. virtualCall is false on this path, so the opcode is
                        // call.
                        writer.EmitInstructionMethod(
                            virtualCall ? OpCodeNumber.Callvirt : OpCodeNumber.Call,
                            ((IGenericMethodDefinition)calledMethod.Translate(module))
                                .GetGenericInstance(declaringTypeToTargetTypeMap));

                        writer.EmitInstruction(OpCodeNumber.Ret);

                        writer.DetachInstructionSequence();

                        // The helper is then invoked with the context's own generic map, since it
                        // repeats the called method's generic parameters.
                        methodToInvoke = newMethod;
                        methodMap = context.MethodMapping.GenericMap;
                    }
                    else
                    {
                        methodToInvoke = method;
                        // Without a helper, the type map is composed with the context's map; an
                        // empty type map leaves the context's map as is.
                        methodMap = declaringTypeToTargetTypeMap.IsEmpty ?
                            context.MethodMapping.GenericMap : declaringTypeToTargetTypeMap.Apply(context.MethodMapping.GenericMap);
                    }

                    MethodMappingWriter methodMappingWriter = context.MethodMapping.CreateWriter();

                    // A value-type instance may be changed by the call, so it has to be written
                    // back afterward.
                    bool isConstrainedInstancePopulation = (!methodToInvoke.IsStatic && methodToInvoke.DeclaringType.IsValueType());
                    // A try/finally is needed when by-ref arguments cannot be passed by address
                    // and go through local copies, or when a value-type instance must be written
                    // back.
                    bool encapsulateInTryFinally = (context.MethodMapping.MethodMappingInformation.HasByRefParameter && !methodMappingWriter.CanLoadArgumentAddress) || isConstrainedInstancePopulation;

                    InstructionBlock prologueBlock;
                    InstructionBlock epilogueBlock;
                    LocalVariableSymbol[] byRefArgumentCopies;

                    if (encapsulateInTryFinally)
                    {
                        // Both blocks are appended to the context block, and the epilogue becomes
                        // the finally handler of the prologue, so copies are written back even
                        // when the call throws.
                        prologueBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);
                        epilogueBlock = context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);

                        prologueBlock.AddExceptionHandlerFinally(epilogueBlock, NodePosition.After, null);
                        // One slot per parameter; slots for parameters not passed by reference
                        // stay null.
                        byRefArgumentCopies = new LocalVariableSymbol[method.ParameterCount];
                    }
                    else
                    {
                        // Without try/finally, all code goes straight into the context block and
                        // no epilogue exists.
                        prologueBlock = context.InstructionBlock;
                        byRefArgumentCopies = null;
                        epilogueBlock = null;
                    }

                    InstructionSequence argumentsSequence = prologueBlock.AddInstructionSequence(null, NodePosition.After, null);
                    writer.AttachInstructionSequence(argumentsSequence);

                    // The argument setup is hidden from the debugger, like the helper body.
                    writer.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                    // Emit the instance, if any.
                    if (!method.IsStatic)
                        methodMappingWriter.EmitLoadInstance(true, writer);

                    // Arguments are pushed in declaration order. With (int a, ref int b) inside
                    // try/finally, a is loaded directly. b's current value is stored in a new
                    // local and that local's address is passed.
                    for (int i = 0; i < method.ParameterCount; i++)
                    {
                        ParameterKind kind = context.MethodMapping.MethodMappingInformation.GetParameterKind(i);

                        if (kind.IsByRefParameter())
                        {
                            if (epilogueBlock != null)
                            {
                                methodMappingWriter.EmitLoadArgument(i, writer);
                                // The local has the parameter type without its managed pointer and
                                // is defined on the root block, so it is visible from both the
                                // prologue and the epilogue.
                                byRefArgumentCopies[i] = context.InstructionBlock.MethodBody.RootInstructionBlock.DefineLocalVariable(
                                    context.MethodMapping.MethodSignature.GetParameterType(i).GetNakedType(TypeNakingOptions.IgnoreManagedPointers), "arg{0}");
                                writer.EmitInstructionLocalVariable(
                                    OpCodeNumber.Stloc,
                                    byRefArgumentCopies[i]);
                                writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, byRefArgumentCopies[i]);
                            }
                            else
                            {
                                // Without try/finally, the address of the argument itself is
                                // passed.
                                methodMappingWriter.EmitLoadArgumentAddress(i, writer);
                            }
                        }
                        else
                        {
                            methodMappingWriter.EmitLoadArgument(i, writer);
                        }
                    }

                    // The call uses the chosen method, translated into the module and instantiated
                    // with the selected generic map.
                    writer.EmitInstructionMethod(virtualCall ? OpCodeNumber.Callvirt : OpCodeNumber.Call,
                        ((IGenericMethodDefinition) methodToInvoke.TranslateMethod(module)).GetGenericInstance(methodMap));

                    // Only the Stloc depends on the return type; the branch below runs for every
                    // return type.
                    if (!method.ReturnType.IsIntrinsic(IntrinsicType.Void))
                        writer.EmitInstructionLocalVariable(OpCodeNumber.Stloc, context.ReturnValueVariable);

                        if (epilogueBlock != null)
                        {
                         // The protected block is exited with leave rather than br. The writer is
                         // detached before the epilogue sequence is attached because it writes
                         // into one sequence at a time.
                         writer.EmitBranchingInstruction(OpCodeNumber.Leave, context.LeaveBranchTarget);
                         writer.DetachInstructionSequence();

                        InstructionSequence epilogueSequence = epilogueBlock.AddInstructionSequence(null, NodePosition.After, null);
                        writer.AttachInstructionSequence(epilogueSequence);


                        // Store ref parameters.
                        if (isConstrainedInstancePopulation)
                        {
                            // Stores the value-type instance back, using a delegate that emits the
                            // instance load.
                            methodMappingWriter.EmitStoreInstance(false, writer, delegate(InstructionWriter w) {  methodMappingWriter.EmitLoadInstance(true, w);} );
                        }
                       
                        // Writes each local copy back into its by-ref argument; null slots belong
                        // to parameters passed by value.
                        for (int i = 0; i < byRefArgumentCopies.Length; i++)
                        {
                            LocalVariableSymbol variable = byRefArgumentCopies[i];
                            if (variable != null)
                                methodMappingWriter.EmitStoreByRefArgument(i, delegate(InstructionWriter w) { w.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, variable); }, writer);
                        }

                        // Closes the finally handler.
                        writer.EmitInstruction(OpCodeNumber.Endfinally);
                        }
                    else
                    {
                        // Without a protected region, a plain branch reaches the leave target.
                        writer.EmitBranchingInstruction(OpCodeNumber.Br, context.LeaveBranchTarget);
                    }


                    // Releases the sequence currently attached, either the argument sequence or
                    // the epilogue sequence.
                    writer.DetachInstructionSequence();


                   
                }
            }

            /// <summary>
            /// Gets the options of the call transformation instance.
            /// </summary>
            public MethodBodyTransformationOptions GetOptions(MetadataDeclaration originalTargetElement, MethodSemantics semantic)
            {
                // Reports no options, so this instance requests no move, branch, binding type or
                // body creation.
                return MethodBodyTransformationOptions.None;
            }
        }
    }
}
