/*
 * Emits IL that gets an interception advice-args object into a local, either from a method mapping
 * context item or by constructing it, and later undoes its side effects.
 * EmitStoreAdviceArgsToLocal creates or loads the args, sets the reflection object, credentials
 * and declaration identifier as needed, and points the args' binding field at the singleton
 * binding; when the args came from the context, it first saves the previous binding.
 * EmitRestoreAdviceArgs, emitted afterwards, writes by-ref arguments and a value-type instance
 * back and restores the saved binding, guarded by the loaded-from-context flag when there is one.
 * Derived classes supply only the reflection object builder, the context items and the setter.
 */
namespace PostSharp.Sdk.AspectWeaver
{
    using System;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.AspectWeaver.Transformations;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.Collections;

    public abstract class InterceptionAdviceArgsBuilder : AdviceArgsBuilder
    {
        /// <summary>
        /// Where the reflection object is written: nowhere, only inside the code that constructs
        /// new args, or once after the args are in the local.
        /// </summary>
        private enum ReflectionObjectMode
        {
            None,
            SetOnCreation,
            SetAfterStore
        }

        /// <summary>
        /// Context item under which the reflection object is made available; its presence in the
        /// current mapping selects SetOnCreation.
        /// </summary>
        private readonly MethodMappingContextItem reflectionObjectContextItem;
        /// <summary>
        /// Context item under which the advice-args object itself is shared between method
        /// mappings.
        /// </summary>
        private readonly MethodMappingContextItem adviseArgsContextItem;
        /// <summary>
        /// Setter called with the args and the reflection object on the stack.
        /// </summary>
        private readonly IMethod setReflectionObjectMethod;

        protected InterceptionAdviceArgsBuilder( AspectWeaverTask task,
            ReflectionObjectBuilder reflectionObjectBuilder,
            MethodMappingContextItem reflectionObjectContextItem,
            MethodMappingContextItem adviseArgsContextItem,
            IMethod setReflectionObjectMethod )
            : base( task, reflectionObjectBuilder )
        {
            this.reflectionObjectContextItem = reflectionObjectContextItem;
            this.adviseArgsContextItem = adviseArgsContextItem;
            this.setReflectionObjectMethod = setReflectionObjectMethod;
        }

        /// <summary>
        /// Shorter form. It passes a throw-away loaded-from-context variable, so the caller cannot
        /// learn whether the args came from the context, and it passes no extra constructor
        /// arguments.
        /// </summary>
        public void EmitStoreAdviceArgsToLocal(
            AspectWeaverInstance aspectWeaverInstance,
            InstructionWriter instructionWriter,
            ArgumentsWriter argumentsWriter,
            MethodMappingWriter methodMappingWriter,
            MethodMapping bindingMethodMapping,
            bool requiresReflectionObject,
            bool requiresDeclarationIdentifier,
            MetadataDeclaration targetMember,
            MetadataDeclaration originalTargetMember,
            IType targetType,
            ref ILocalStorage adviseArgsVariable,
            LocalVariableSymbol oldBindingVariable,
            IMethod adviceArgsConstructor,
            IField adviceArgsBindingField,
            IField singletonBindingField )
        {
            ILocalStorage loadedFromContextVariable = null;

            this.EmitStoreAdviceArgsToLocal( aspectWeaverInstance,
                                             instructionWriter,
                                             argumentsWriter,
                                             methodMappingWriter,
                                             bindingMethodMapping,
                                             requiresReflectionObject,
                                             requiresDeclarationIdentifier,
                                             targetMember,
                                             originalTargetMember,
                                             targetType,
                                             ref adviseArgsVariable,
                                             ref loadedFromContextVariable,
                                             oldBindingVariable,
                                             adviceArgsConstructor,
                                             adviceArgsBindingField,
                                             singletonBindingField,
                                             null );
        }


        /// <summary>
        /// The caller passes adviseArgsVariable, loadedFromContextVariable and oldBindingVariable
        /// on to EmitRestoreAdviceArgs, which needs them to undo these changes;
        /// loadAdditionalConstructorParametersAction may be null.
        /// </summary>
        public void EmitStoreAdviceArgsToLocal(
            AspectWeaverInstance aspectWeaverInstance,
            InstructionWriter instructionWriter,
            ArgumentsWriter argumentsWriter,
            MethodMappingWriter methodMappingWriter,
            MethodMapping bindingMethodMapping,
            bool requiresReflectionObject,
            bool requiresDeclarationIdentifier,
            MetadataDeclaration targetMember,
            MetadataDeclaration originalTargetMember,
            IType targetType,
            ref ILocalStorage adviseArgsVariable,
            ref ILocalStorage loadedFromContextVariable,
            LocalVariableSymbol oldBindingVariable,
            IMethod adviceArgsConstructor,
            IField adviceArgsBindingField,
            IField singletonBindingField,
            Action<InstructionWriter> loadAdditionalConstructorParametersAction )
        {
            // The args type is the type that declares the constructor, and it becomes the type of
            // the conditional store.
            ITypeSignature adviceArgsType = adviceArgsConstructor.DeclaringType;

            ReflectionObjectMode reflectionObjectMode;
            if ( requiresReflectionObject )
            {
                // Registering the reflection object item on the binding mapping adds it to the
                // context items available to the binding method.
                if ( bindingMethodMapping != null )
                {
                    bindingMethodMapping.AvailableContextItems.Add( this.reflectionObjectContextItem );
                }

                // If the current mapping already offers the reflection object, only newly
                // constructed args need it set; otherwise it is set after the store, whether the
                // args were created or loaded.
                if ( methodMappingWriter.MethodMapping.AvailableContextItems.Contains( this.reflectionObjectContextItem ) )
                {
                    reflectionObjectMode = ReflectionObjectMode.SetOnCreation;
                }
                else
                {
                    reflectionObjectMode = ReflectionObjectMode.SetAfterStore;
                }
            }
            else
            {
                reflectionObjectMode = ReflectionObjectMode.None;
            }

            // The setter is built once and used either inside the constructor callback or after
            // the store, never both; the null in the next statement enforces this.
            Action<InstructionWriter, ILocalStorage> setReflectionObjectAction =
                ( w, v ) => this.EmitSetReflectionObject( w, v, aspectWeaverInstance, targetMember, targetType );

            Action<InstructionWriter, ILocalStorage> setReflectionObjectOnCreationAction =
                reflectionObjectMode == ReflectionObjectMode.SetOnCreation ? setReflectionObjectAction : null;

            // The first callback emits construction of fresh args. The second emits the path for
            // existing args taken from the context, which saves their current binding into
            // oldBindingVariable.
            methodMappingWriter.EmitStoreContextItemIntoLocalConditional( this.adviseArgsContextItem,
                                                                          ref adviseArgsVariable,
                                                                          ref loadedFromContextVariable,
                                                                          adviceArgsType,
                                                                          instructionWriter,
                                                                          ( w, v ) => this.EmitInitializeAdviceArgs( w, v, instructionWriter, argumentsWriter, methodMappingWriter,
                                                                                                                     requiresDeclarationIdentifier, originalTargetMember,
                                                                                                                     adviceArgsConstructor, loadAdditionalConstructorParametersAction,
                                                                                                                     setReflectionObjectOnCreationAction ),
                                                                          ( w, v ) => this.EmitLoadAdviceArgsFromContextItem( w, v, adviceArgsBindingField, oldBindingVariable ) );

            if ( reflectionObjectMode == ReflectionObjectMode.SetAfterStore )
            {
                setReflectionObjectAction( instructionWriter, adviseArgsVariable );
            }

            // Whichever path produced the args, their binding field is then pointed at the value
            // of the singleton binding field.
            adviseArgsVariable.EmitLoad( instructionWriter );
            instructionWriter.EmitInstructionField( OpCodeNumber.Ldsfld, singletonBindingField );
            instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, adviceArgsBindingField );


            // Adds the args to the context items available to the binding method; AddIfAbsent
            // keeps a repeated call for the same mapping from adding the item twice.
            if ( bindingMethodMapping != null )
            {
                bindingMethodMapping.AvailableContextItems.AddIfAbsent( this.adviseArgsContextItem );
            }

        }

        
        /// <summary>
        /// Saves the binding currently held by context-provided args into oldBindingVariable, so
        /// the common fixup in EmitRestoreAdviceArgs can put it back.
        /// </summary>
        private void EmitLoadAdviceArgsFromContextItem( InstructionWriter writer, ILocalStorage localVariable,
                                      IField adviceArgsBindingField, LocalVariableSymbol oldBindingVariable )
        {
            localVariable.EmitLoad( writer );
            writer.EmitInstructionField( OpCodeNumber.Ldfld, adviceArgsBindingField );
            writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, oldBindingVariable );
        }


        /// <summary>
        /// Pushes the args and the reflection object, then calls the derived class's setter, such
        /// as set_Event or set_Location.
        /// </summary>
        private void EmitSetReflectionObject( InstructionWriter writer,
                                              ILocalStorage adviceArgsVariable,
                                              AspectWeaverInstance aspectWeaverInstance,
                                              MetadataDeclaration targetMember,
                                              IType targetType )
        {
            adviceArgsVariable.EmitLoad( writer );
            this.EmitLoadReflectionObject( aspectWeaverInstance, targetMember, targetType, writer );
            writer.EmitInstructionMethod( OpCodeNumber.Call, this.setReflectionObjectMethod );
        }


        /// <summary>
        /// Emits construction of new args. The pushes must follow the constructor's parameter
        /// order: the target instance, then the arguments object, then any extra parameters.
        /// </summary>
        private void EmitInitializeAdviceArgs( InstructionWriter writer,
                                               ILocalStorage adviceArgsVariable,
                                               InstructionWriter instructionWriter,
                                               ArgumentsWriter argumentsWriter,
                                               MethodMappingWriter methodMappingWriter,
                                               bool requiresDeclarationIdentifier,
                                               MetadataDeclaration originalTargetMember,
                                               IMethod adviceArgsConstructor,
                                               Action<InstructionWriter> loadAdditionalConstructorParametersAction,
                                               Action<InstructionWriter, ILocalStorage> setReflectionObjectAction )
        {
            adviceArgsVariable.EmitStore( writer, w =>
                {
                    methodMappingWriter.EmitLoadInstance( false, writer );
                    argumentsWriter.EmitCreateArguments( methodMappingWriter, w );
                    argumentsWriter.EmitLoadArguments( w );
                    if ( loadAdditionalConstructorParametersAction != null )
                    {
                        loadAdditionalConstructorParametersAction( w );
                    }

                    writer.EmitInstructionMethod( OpCodeNumber.Newobj, adviceArgsConstructor );
                } );

            // Set instance credentials.
            this.EmitSetInstanceCredentials( methodMappingWriter, instructionWriter, adviceArgsVariable );

            // The declaration identifier is skipped when it is not required or when no original
            // target member is given.
            if ( requiresDeclarationIdentifier && originalTargetMember != null )
            {
                this.EmitSetDeclarationIdentifier( instructionWriter, adviceArgsVariable, originalTargetMember );
            }

            // Non-null only in SetOnCreation mode, so in that mode the reflection object is set on
            // freshly built args only.
            if ( setReflectionObjectAction != null )
            {
                setReflectionObjectAction( writer, adviceArgsVariable );
            }
        }


        /// <summary>
        /// Leaves the instance held by the args on the stack, as the value source for storing a
        /// value-type instance back.
        /// </summary>
        private static void EmitLoadInstanceFromAdviceArgs( InstructionWriter writer, ILocalStorage aspectArgsVariable, IMethod argsGetInstance )
        {
            aspectArgsVariable.EmitLoad( writer );
            writer.EmitInstructionMethod( OpCodeNumber.Call, argsGetInstance );
        }
        

        /// <summary>
        /// Emits the fixups that follow the intercepted call. There are three independent fixups:
        /// by-ref parameters when the mapped method has any, the instance for non-static methods of
        /// value types, and restoring the binding field when the args are shared.
        /// </summary>
        public void EmitRestoreAdviceArgs(
                InstructionWriter instructionWriter,
                ArgumentsWriter argumentsWriter,
                MethodMappingWriter methodMappingWriter,
                MethodMapping methodMapping,
                bool sharesAspectArgs,
                ILocalStorage aspectArgsVariable,
                ILocalStorage loadedFromContextVariable,
                IField bindingField,
                LocalVariableSymbol oldBindingVariable,
                IMethod argsGetInstance )
        {

            // When this yields null there is no flag to test, and the fixups are emitted inline
            // without branches.
            LocalVariableSymbol loadedFromContextVariableSymbol = LocalVariableStorage.GetLocalVariable( loadedFromContextVariable );
            bool byRefFixup = methodMapping.MethodMappingInformation.HasByRefParameter;
            bool valueTypeInstanceFixup = methodMapping.IsValueType && !methodMapping.MethodMappingInformation.IsStatic;
            bool commonFixup = sharesAspectArgs;

            // The current sequence receives the flag test and the by-ref and value-type fixups.
            InstructionSequence afterByRefFixup = instructionWriter.CurrentInstructionSequence;

            // A fresh sequence after the current one, created only when a flag exists and some
            // fixup is needed; code emitted after the fixups continues there.
            InstructionSequence afterValueTypeInstanceFixup = loadedFromContextVariableSymbol != null && ( byRefFixup || valueTypeInstanceFixup || commonFixup ) ?afterByRefFixup.ParentInstructionBlock
                        .AddInstructionSequence( null, NodePosition.After, afterByRefFixup ) : null;

            // When the guarded fixups and the common fixup are both needed, the common fixup gets
            // its own sequence, inserted right after the current one and therefore before
            // afterValueTypeInstanceFixup; otherwise it is the same sequence. With by-ref
            // parameters and shared args the layout is: current [test, by-ref store, jump],
            // afterCommonFixup [restore binding], afterValueTypeInstanceFixup [rest].
            InstructionSequence afterCommonFixup = (loadedFromContextVariableSymbol != null && ((byRefFixup || valueTypeInstanceFixup) && commonFixup)) ? afterByRefFixup.ParentInstructionBlock
                .AddInstructionSequence( null, NodePosition.After, afterByRefFixup) : afterValueTypeInstanceFixup;


            // The code below emits the following fixes:
            // 1) Write ref parameters into their native location
            // 2) Assign instance from the local variable
            // 3) Assign the aspect instance to the native value (if required)

            if ( loadedFromContextVariableSymbol != null )
            {
                // This is an end-fix that only runs when the advice args instance is different from what may
                // have been created originally
                if ( byRefFixup || valueTypeInstanceFixup )
                {
                    // The code below is:
                    //
                    // if( loadedFromContextVariable == false )
                    // {   
                    //     [1] Write ref parameters into their native location
                    //     [2] Assign instance from the local variable
                    //     branch afterCommonFixup
                    // } 
                    // [commonFixup] Assign the aspect instance

                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, loadedFromContextVariableSymbol );
                    // Compares the flag with zero: the result is 1 when the args were not loaded
                    // from the context, so Brfalse sends context-provided args straight to
                    // afterCommonFixup, skipping the write-backs.
                    instructionWriter.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                    instructionWriter.EmitInstruction( OpCodeNumber.Ceq );
                    instructionWriter.EmitBranchingInstruction( OpCodeNumber.Brfalse, afterCommonFixup );
                    if ( byRefFixup )
                    {
                        // Write ref parameters into their native location.
                        argumentsWriter.EmitStoreByRefArguments( methodMappingWriter, instructionWriter );
                    }

                    if ( valueTypeInstanceFixup )
                    {
                        // Store the instance in native location.
                        methodMappingWriter.EmitStoreInstance( true, instructionWriter, w => EmitLoadInstanceFromAdviceArgs( w, aspectArgsVariable, argsGetInstance ) );
                    }

                    // Freshly built args then jump past the binding restore to
                    // afterValueTypeInstanceFixup; when both targets are the same sequence,
                    // control simply falls through into it.
                    if ( afterCommonFixup != afterValueTypeInstanceFixup )
                    {
                        // If the common fixup instruction has its own block, we need to jump over it.
                        instructionWriter.EmitBranchingInstruction( OpCodeNumber.Br, afterValueTypeInstanceFixup );
                    }
                }
            }
            else
            {
                // Without a flag the write-backs run unconditionally after the call.
                if ( byRefFixup || valueTypeInstanceFixup )
                {
                    // This is an in-line fix that runs whenever the advice args instance is created, so it was probably not created originally
                    // The code below is:
                    //
                    // [1] Write ref parameters into their native location
                    // [2] Assign instance from the local variable
                    // [commonFixup] Assign the aspect instance

                    // Write ref parameters into their native location.
                    if ( byRefFixup )
                    {
                        argumentsWriter.EmitStoreByRefArguments( methodMappingWriter, instructionWriter );
                    }

                    // Store the instance in native location.
                    if ( valueTypeInstanceFixup )
                    {
                        methodMappingWriter.EmitStoreInstance( true, instructionWriter, w => EmitLoadInstanceFromAdviceArgs( w, aspectArgsVariable, argsGetInstance ) );
                    }
                }
            }

            // The fix that is common to both the variable and inline version.
            if ( loadedFromContextVariableSymbol != null && commonFixup)
            {
                // Moves the writer into the common-fixup sequence, which the flag test above jumps
                // to when that test was emitted; the hidden sequence point keeps this generated
                // code out of source stepping.
                if ( afterCommonFixup != afterByRefFixup )
                {
                    // Detach code, write the common code in the after-block, reattach.
                    instructionWriter.DetachInstructionSequence();
                    instructionWriter.AttachInstructionSequence( afterCommonFixup );
                    instructionWriter.EmitSymbolSequencePoint( Reflection.SymbolSequencePoint.Hidden );
                }
                else
                {
                    // The code to jump alter the commong fix-up code, if we are not already in the after block.
                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, loadedFromContextVariableSymbol );
                    instructionWriter.EmitInstruction( OpCodeNumber.Ldc_I4_0 );
                    instructionWriter.EmitInstruction( OpCodeNumber.Ceq );
                    instructionWriter.EmitBranchingInstruction( OpCodeNumber.Brtrue, afterValueTypeInstanceFixup );
                }

                // Restores the binding saved in oldBindingVariable into the args' binding field.
                aspectArgsVariable.EmitLoad( instructionWriter );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, oldBindingVariable );
                instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, bindingField );
            }
            else if (commonFixup)
            {
                // Without a flag, the binding is restored inline right after the other fixups.
                aspectArgsVariable.EmitLoad( instructionWriter );
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, oldBindingVariable );
                instructionWriter.EmitInstructionField( OpCodeNumber.Stfld, bindingField );
            }

            // Leaves the writer in the last sequence, so whatever the caller emits next comes
            // after all fixup paths have joined.
            if ( afterValueTypeInstanceFixup != null )
            {
                // Detach and reattach the actual code in question.  Code will be emitted into the after block.
                instructionWriter.DetachInstructionSequence();
                instructionWriter.AttachInstructionSequence( afterValueTypeInstanceFixup );
                instructionWriter.EmitSymbolSequencePoint( Reflection.SymbolSequencePoint.Hidden);
            }
        }
    }
}
