/*
 * Serves as the base for aspect transformation factories. Its nested MethodBodyTransformation2
 * places an original instruction block into the block that a weaving context provides. If the
 * context is in the same method body, the block is re-parented and its returns are redirected. If
 * the context is in another method body, the original block is copied there. The copy is preceded
 * by a prologue that stores the instance and every argument in locals. When needed, it is followed
 * by a finally block that writes by-ref arguments and value-type instances back. In both cases,
 * return instructions inside the placed block are rewritten to leave toward the context's branch
 * target.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Tasks;

internal abstract partial class AspectTransformBase : MethodTransformationFactory
{
    /// <summary>
    /// Forwards the infrastructure task to MethodTransformationFactory.
    /// </summary>
    protected AspectTransformBase( AspectInfrastructureTask task )
        : base( task )
    {
    }

    /// <summary>
    /// Each instance wraps one original instruction block. The weaver calls Implement once it has
    /// prepared a context, then reads GetOptions.
    /// </summary>
    protected class MethodBodyTransformation2 : IMethodBodyTransformationInstance, ITransformationInstance
    {
        /// <summary>
        /// Gives access to the weaving helper and to the project's method-usage index service.
        /// </summary>
        private readonly AspectInfrastructureTask task;

        /// <summary>
        /// The code to be placed; its method body is compared with the context's to choose the
        /// strategy.
        /// </summary>
        private readonly InstructionBlock originalInstructionBlock;


        /// <summary>
        /// Stores both references; nothing is validated or copied here.
        /// </summary>
        public MethodBodyTransformation2( AspectInfrastructureTask aspectInfrastructureTask,
                                          InstructionBlock originalInstructionBlock )
        {
            this.originalInstructionBlock = originalInstructionBlock;
            this.task = aspectInfrastructureTask;
        }

        /// <summary>
        /// A factory hook that derived classes can override to supply a different CopiedMethodBody
        /// for a block, a target body, the this and argument locals, by-ref flags and a generic
        /// map.
        /// </summary>
        protected virtual CopiedMethodBody CreateImplementationSequenceTransformation( InstructionBlock wrapperBlockSequence,
                                                           MethodBodyDeclaration methodBody,
                                                           LocalVariableSymbol thisVariable, LocalVariableSymbol[] argumentVariables, bool[] isArgumentRef,
                                                           GenericMap genericMap)
        {
            return new CopiedMethodBody( wrapperBlockSequence, methodBody, thisVariable, argumentVariables,  isArgumentRef, genericMap);
        }

        #region IMethodBodyTransformationInstance Members

        /// <summary>
        /// Dispatches on whether the context's block belongs to the same method body as the
        /// original block.
        /// </summary>
        public void Implement( MethodBodyTransformationContext context )
        {
            if( this.originalInstructionBlock.MethodBody != context.InstructionBlock.MethodBody )
            {
                // Implementation in a dedicated method.
                ImplementCreateSubImplementation( context );
            }
            else
            {
                // Implementation into the same method where the advice is at.
                ImplementTransformInPlace( context );
            }
        }

        /// <summary>
        /// The writer is shared by the prologue and the back-storage code, and it is then handed to
        /// the return redirection at the end.
        /// </summary>
        private void ImplementCreateSubImplementation( MethodBodyTransformationContext context )
        {
            using(InstructionWriter methodBodyWriter = new InstructionWriter())
            {
                // The block whose return instructions are redirected once the branch below has
                // run.
                InstructionBlock wrapperContentBlock;

                // When both blocks share one method body, the original block is moved under the
                // context block without any copying.
                if( context.InstructionBlock.MethodBody == this.originalInstructionBlock.MethodBody )
                {
                    // If we're wrapping the original method, just move the blocks.

                    context.InstructionBlock.MoveInstructionBlock( this.originalInstructionBlock,
                                                                   NodePosition.After, null );
                    wrapperContentBlock = this.originalInstructionBlock;
                }
                else
                {
                    // Don't wrap the original method, but create a wrapper method.
                    MethodMapping methodMapping = context.MethodMapping;
                    // The mapping writer emits loads and stores of the instance and arguments as
                    // they are seen through the method mapping.
                    MethodMappingWriter methodMappingWriter = methodMapping.CreateWriter();

                    // Create a block to hold our wrapper code.
                    InstructionBlock wrapperBlock = context.InstructionBlock.AddChildBlock( null, NodePosition.After,
                                                                                            null );
                    // This sequence receives the prologue, which runs before the copied code
                    // because the copied block is added after it.
                    InstructionSequence wrapperBlockSequence =
                        wrapperBlock.AddInstructionSequence(null, NodePosition.After, null);
                    methodBodyWriter.AttachInstructionSequence(wrapperBlockSequence);
                    methodBodyWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                    // Get the underlying method ref.
                    MethodDefDeclaration wrapperMethodDefDeclaration = this.originalInstructionBlock.MethodBody.Method;

                    // Define local variables for the "this" parameter and for all arguments.

                    LocalVariableSymbol thisVariable;

                    // For instance methods, the instance is loaded and kept in a local named
                    // "this" that the copied code uses in place of argument 0.
                    if( !methodMapping.MethodMappingInformation.IsStatic )
                    {
                        thisVariable = context.InstructionBlock.DefineLocalVariable(
                            methodMapping.InstanceType, "this" );
                        methodMappingWriter.EmitLoadInstance(true, methodBodyWriter);
                        methodBodyWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, thisVariable);
                    }
                    else
                    {
                        thisVariable = null; // No "this" variable for static methods.
                    }

                    // Becomes true as soon as one by-ref argument is copied by value, which
                    // requires a write-back in a finally block.
                    bool mustEmitArgumentBackStorageCode = false;
                    LocalVariableSymbol[] argumentVariables;
                    bool[] isArgumentByRef;
                    
                    // With no parameters, both arrays stay null, and the back-storage loop below
                    // is never reached because the flag stays false.
                    if (methodMapping.MethodSignature.ParameterCount > 0)
                    {
                        argumentVariables = new LocalVariableSymbol[methodMapping.MethodSignature.ParameterCount];
                        isArgumentByRef = new bool[argumentVariables.Length];

                        // Copy all arguments into a local variable.
                        for (int i = 0; i < argumentVariables.Length; i++)
                        {
                            ITypeSignature type = context.MethodMapping.MethodSignature.GetParameterType(i);

                            // True for ref and out parameters, whose type is a managed pointer.
                            bool nakedTypeRequired = type.BelongsToClassification(TypeClassifications.ManagedPointer);

                            // When the argument's address can be loaded, the local holds the
                            // pointer itself, so the copied code writes straight to the caller's
                            // storage and no write-back is needed.
                            if (nakedTypeRequired && methodMappingWriter.CanLoadArgumentAddress)
                            {
                                // We have a managed pointer, so we store the argument address in a local variable.

                                argumentVariables[i] = context.InstructionBlock.DefineLocalVariable(type,
                                    methodMapping.MethodMappingInformation.GetParameterName(i));

                                methodMappingWriter.EmitLoadArgumentAddress(i, methodBodyWriter);

                                methodBodyWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, 
                                    argumentVariables[i]);
                            }
                            else
                            {
                                // We have a direct value type, we simply copy its value.
                                argumentVariables[i] = context.InstructionBlock.DefineLocalVariable(type.GetNakedType(TypeNakingOptions.IgnoreManagedPointers),
                                  methodMapping.MethodMappingInformation.GetParameterName(i));

                                methodMappingWriter.EmitLoadArgument(i, methodBodyWriter);

                                methodBodyWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, 
                                    argumentVariables[i]);

                                // Only by-ref arguments copied by value are marked. Plain value
                                // parameters need no write-back.
                                if (nakedTypeRequired)
                                {
                                    isArgumentByRef[i] = true;
                                    mustEmitArgumentBackStorageCode = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        argumentVariables = null;
                        isArgumentByRef = null;
                    }

                    methodBodyWriter.EmitNopIfNecessary();
                    // The prologue is complete; the writer is detached before the next sequence is
                    // attached.
                    methodBodyWriter.DetachInstructionSequence();


                    // Copies the original block into the context's method body, mapping this and
                    // the arguments onto the new locals and translating generic parameters through
                    // the mapping's generic map.
                    CopiedMethodBody methodTransformation = new CopiedMethodBody(this.originalInstructionBlock, 
                        context.InstructionBlock.MethodBody,  thisVariable, 
                        argumentVariables, isArgumentByRef, context.MethodMapping.GenericMap );

                    // Create a block in which the wrapper code will be moved.
                    wrapperContentBlock =
                        methodTransformation.Implement();

                    // Added after the prologue block so the locals are filled before the copied
                    // code runs.
                    context.InstructionBlock.AddChildBlock(wrapperContentBlock, NodePosition.After, null);


                    // Implement back-storage for by-ref arguments and for value-type instances.
                    if (mustEmitArgumentBackStorageCode || (methodMapping.IsValueType && !methodMapping.MethodMappingInformation.IsStatic))
                    {
                        // Create a block for back-storage code.
                        InstructionBlock backStorageBlock =
                            context.InstructionBlock.AddChildBlock(null, NodePosition.After, null);

                        // Placing the write-back in a finally handler makes it run both on normal
                        // exit and when the copied code throws.
                        wrapperContentBlock.AddExceptionHandlerFinally(backStorageBlock, NodePosition.After, null);

                        InstructionSequence backStorageSequence =
                                       backStorageBlock.AddInstructionSequence(null, NodePosition.After, null);
                        methodBodyWriter.AttachInstructionSequence(backStorageSequence);
                        methodBodyWriter.EmitSymbolSequencePoint(SymbolSequencePoint.Hidden);

                        // Emit back-storage instructions for all arguments that were accessed by ref.
                        if (mustEmitArgumentBackStorageCode)
                        {
                            for (int i = 0; i < argumentVariables.Length; i++)
                            {
                                if ( isArgumentByRef[i] )
                                {
                                    LocalVariableSymbol localVariable = argumentVariables[i];

                                    // The delegate pushes the local's current value, which
                                    // EmitStoreByRefArgument then stores through argument i.
                                    methodMappingWriter.EmitStoreByRefArgument(i, delegate(InstructionWriter writer)
                                                                          {
                                                                              writer.EmitInstructionLocalVariable(
                                                                                  OpCodeNumber.Ldloc, localVariable);
                                                                          }, methodBodyWriter);
                                }
                            }
                        }


                        // Emit back-storage code for value types (they are normally passed by ref).
                        if (methodMapping.IsValueType && !methodMapping.MethodMappingInformation.IsStatic)
                        {
                            // The "this" local holds an address, so Ldobj reads the struct value
                            // through it before EmitStoreInstance stores it back.
                            methodMappingWriter.EmitStoreInstance(false, methodBodyWriter, delegate(InstructionWriter writer)
                                                              {
                                                                  writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, thisVariable);
                                                                  writer.EmitInstructionType(OpCodeNumber.Ldobj, methodMapping.InstanceValueType);
                                                              });
                        }

                        // A finally handler must end with Endfinally under the IL rules.
                        methodBodyWriter.EmitInstruction(OpCodeNumber.Endfinally);
                        methodBodyWriter.DetachInstructionSequence();
                    }

                    // Move the underlying method body to the wrapper method.
                    this.task.Project.GetService<IIndexMethodUsageService>(true).MoveMethodBody(wrapperMethodDefDeclaration,
                                                                                      context.InstructionBlock.MethodBody.Method );
                }

                // Returns inside the placed block are rewritten to reach
                // context.LeaveBranchTarget, and any result goes to context.ReturnValueVariable.
                // The last argument is true when either block is protected.
                using (InstructionReader reader = context.InstructionBlock.MethodBody.CreateInstructionReader())
                {
                    this.task.GetWeavingHelper().RedirectReturnInstructions(reader, methodBodyWriter, 
                        wrapperContentBlock,
                        context.LeaveBranchTarget, context.ReturnValueVariable, this.originalInstructionBlock.IsProtected || wrapperContentBlock.IsProtected);
                }
            }
        }

        /// <summary>
        /// The original block is re-parented under the context block without copying, and only its
        /// returns are redirected.
        /// </summary>
        private void ImplementTransformInPlace( MethodBodyTransformationContext context )
        {
            // Just implement our wrapping block at the main level of our weaving block, and redirect the return commands.
            context.InstructionBlock.AddChildBlock(this.originalInstructionBlock, NodePosition.After, null );
            using (InstructionReader reader = this.originalInstructionBlock.MethodBody.CreateInstructionReader())
            {
                // A fresh writer is created only for the redirection, because no other code is
                // emitted on this path.
                using(InstructionWriter newCodeWriter = new InstructionWriter())
                {
                    this.task.GetWeavingHelper().RedirectReturnInstructions(reader, newCodeWriter, this.originalInstructionBlock,
                                                    context.LeaveBranchTarget, context.ReturnValueVariable, this.originalInstructionBlock.IsProtected);
                }
                
            }
        }

        #endregion

        /// <summary>
        /// Returns None for every declaration and semantic.
        /// </summary>
        public MethodBodyTransformationOptions GetOptions(
            MetadataDeclaration currentDeclaration,
            MethodSemantics semantic )
        {
            return MethodBodyTransformationOptions.None;
        }
    }
}
