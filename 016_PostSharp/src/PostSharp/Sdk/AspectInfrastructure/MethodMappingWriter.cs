using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// <see cref="MethodMappingWriter"/> instances are specialized code emitters.
    /// They can emit the code needed to obtain an input or output value in a weaved method.
    /// </summary>
    public abstract class MethodMappingWriter
    {
        private MethodMapping methodMapping;
        /// <summary>
        /// Emits code that loads "this".
        /// </summary>
        public abstract void EmitLoadInstance(bool cast, InstructionWriter instructionWriter);
        /// <summary>
        /// Emits code that loads the value of an original method argument.
        /// </summary>
        /// <param name="index">Index of the parameter.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        public abstract void EmitLoadArgument(int index, InstructionWriter instructionWriter);
        /// <summary>
        /// Emits code that stores a value into the target of a by-ref argument.
        /// </summary>
        /// <param name="index">Index of the layer argument.</param>
        /// <param name="getValueAction">Delegate to the code that loads the value to be set into <b>ref</b> parameter value.</param>
        /// <param name="instructionWriter">An <see cref="InstructionWriter"/>.</param>
        public abstract void EmitStoreByRefArgument(int index, Action<InstructionWriter> getValueAction, InstructionWriter instructionWriter);
        /// <summary>
        /// Emits code that stores into the "this" argument.
        /// </summary>
        /// <param name="writer">An instruction writer.</param>
        /// <param name="loadValueAction">Delegate to the code that must load the value to be stored.</param>
        /// <param name="cast"></param>
        public abstract void EmitStoreInstance(bool cast, InstructionWriter writer, Action<InstructionWriter> loadValueAction);


        /// <summary>
        /// Gets or sets the <see cref="MethodMapping"/> that owns the current <see cref="MethodMappingWriter"/>.
        /// </summary>
        public MethodMapping MethodMapping
        {
            get { return this.methodMapping; }
            private set { this.methodMapping = value; }
        }
        
        /// <summary>
        /// Initializes a new <see cref="MethodMappingWriter"/>.
        /// </summary>
        /// <param name="parent">The <see cref="MethodMapping"/> that owns the current <see cref="MethodMappingWriter"/>.</param>
        protected MethodMappingWriter( MethodMapping parent )
        {
            this.MethodMapping = parent;
        }


        /// <summary>
        /// Gets the <see cref="AspectInfrastructureTask"/> in which the current <see cref="MethodMappingWriter"/> is used.
        /// </summary>
        protected AspectInfrastructureTask Task
        {
            get { return this.MethodMapping.Task; }
        }


        /// <summary>
        /// Gets a <see cref="bool"/> value indicating whether the current writer can return an argument address.
        /// If this property is false, <see cref="EmitLoadArgumentAddress"/> will throw a <see cref="NotSupportedException"/>.
        /// </summary>
        public virtual bool CanLoadArgumentAddress
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Emits code that loads the address of an original method argument. Parameterless for instance methods.
        /// </summary>
        /// <param name="index">Index of the parameter.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <exception cref="NotSupportedException"><see cref="CanLoadArgumentAddress"/> is <b>false</b>.</exception>
        public virtual void EmitLoadArgumentAddress(int index, InstructionWriter instructionWriter)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copies the <i>ref</i> arguments from an array into the arguments which are managed pointers.
        /// </summary>
        /// <param name="arrayVariable">Temporary variable holding the array.</param>
        /// <param name="instructionWriter">Instruction writer that will be used for emitting.</param>
        internal void StoreByRefArgumentsFromArray( LocalVariableSymbol arrayVariable, InstructionWriter instructionWriter )
        {
            this.StoreByRefArgumentsFromArray( arrayVariable, 0, instructionWriter );
        }

        /// <summary>
        /// Copies the <i>ref</i> arguments from an array into the arguments which are <see cref="ManagedPointerTypeSignature"/>.
        /// </summary>
        /// <param name="arrayVariable">Variable containing the array with arguments.</param>
        /// <param name="instructionWriter">Instruction writer that will be used for emitting.</param>
        /// <param name="argumentArrayIndexFirst">Index of the first argument in the array.</param>
        private void StoreByRefArgumentsFromArray( LocalVariableSymbol arrayVariable, int argumentArrayIndexFirst, InstructionWriter instructionWriter )
        {
            int parameterCount = this.MethodMapping.MethodSignature.ParameterCount;
            if ( parameterCount == 0 )
                return;


            for ( int i = argumentArrayIndexFirst ; i < parameterCount ; i++ )
            {
                ITypeSignature type = this.MethodMapping.MethodSignature.GetParameterType( i );

                // If the type is a by-ref, we must copy the argument
                if ( type.BelongsToClassification( TypeClassifications.ManagedPointer ) )
                {
                    this.EmitLoadArgument( i, instructionWriter );
                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, arrayVariable );
                    instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, i - argumentArrayIndexFirst );
                    instructionWriter.EmitInstruction( OpCodeNumber.Ldelem_Ref );
                    PointerTypeSignature pointerType = (PointerTypeSignature)type;
                    instructionWriter.EmitConvertFromObject( pointerType );
                    instructionWriter.EmitInstructionStoreIndirect( pointerType.ElementType );
                }
            }
        }


        /// <summary>
        /// Creates a shallow-clone of the current <see cref="MethodMappingWriter"/>.
        /// This method is normally used by <see cref="MethodMapping.Clone()"/>.
        /// </summary>
        /// <returns>A shallow-clone of the current <see cref="MethodMappingWriter"/>.</returns>
        public virtual MethodMappingWriter Clone()
        {
            return (MethodMappingWriter) this.MemberwiseClone();
        }


        /// <summary>
        /// Creates an array of <see cref="Object"/> with all the arguments of the
        /// current method.
        /// </summary>
        internal void LoadArgumentsAsObjectArray( InstructionWriter instructionWriter )
        {
            this.LoadArgumentsAsObjectArray( 0, instructionWriter );
        }

        /// <summary>
        /// Creates an array of <see cref="Object"/> estabilished on the evaluation stack with all the
        /// arguments of the current method, starting from a particular rank.
        /// </summary>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="firstArgumentIndex">Index of the first arguments that should be included in the array.</param>
        internal void LoadArgumentsAsObjectArray( int firstArgumentIndex, InstructionWriter instructionWriter )
        {
            this.LoadArgumentsAsObjectArray( firstArgumentIndex, this.MethodMapping.MethodSignature.ParameterCount, instructionWriter );
        }

        /// <summary>
        /// Creates an array of <see cref="Object"/> estabilished on the evaluation stack with all the
        /// arguments of the current method, starting from a particular rank.
        /// </summary>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="firstArgumentIndex">Index of the first arguments that should be included in the array.</param>
        /// <param name="endIndex">One-based index of the last parameter that must be included in the array (exclusive).</param>
        internal void LoadArgumentsAsObjectArray( int firstArgumentIndex, int endIndex, InstructionWriter instructionWriter )
        {
            InstructionWriter writer = instructionWriter;

            if ( endIndex  > 0 )
            {
                // Create a new array of object
                writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, endIndex - firstArgumentIndex );
                writer.EmitInstructionType( OpCodeNumber.Newarr, writer.MethodBody.Module.Cache.GetIntrinsicBoxedType( IntrinsicType.Object ) );
                

                // Now we have the new array in stack. We put each object argument in this array
                for ( int i = firstArgumentIndex ; i < endIndex ; i++ )
                {
                    if ( !this.MethodMapping.MethodMappingInformation.IsOutParameter(i) )
                    {
                        writer.EmitInstruction( OpCodeNumber.Dup );
                        writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, i-firstArgumentIndex );
                        this.EmitLoadArgument( i, instructionWriter );
                        writer.EmitConvertToObject( this.MethodMapping.MethodSignature.GetParameterType( i ) );
                        writer.EmitInstruction( OpCodeNumber.Stelem_Ref ); // Stores it in array
                    }
                }
            }
            else // NO ARGUMENTS FOR METHOD
            {
                // Push null
                writer.EmitInstruction( OpCodeNumber.Ldnull );
            }
        }


        /// <summary>
        /// Emits code that stores in a specified storage the value of a context item.
        /// </summary>
        /// <param name="methodMappingContextItem">Context item to be loaded.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="local">Storage in which the context item has to be stored.</param>
        public void EmitStoreContextItemIntoLocal( MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter, ILocalStorage local )
        {
            bool mayBeNull;
            this.EmitStoreContextItemIntoLocal( methodMappingContextItem, instructionWriter, ref local, out mayBeNull );
        }

        /// <summary>
        /// Emits code that stores in a specified local variable the value of a context item.
        /// </summary>
        /// <param name="methodMappingContextItem">Context item to be loaded.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="local">Local variable in which the context item has to be stored.</param>
        [Obsolete]
        public void EmitStoreContextItemIntoLocal( MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter, LocalVariableSymbol local )
        {
            bool mustTestForNull;
            this.EmitStoreContextItemIntoLocal( methodMappingContextItem, instructionWriter, ref local, out mustTestForNull );
        }

        /// <summary>
        /// Emits code that stores in a specified local variable the value of a context item.
        /// </summary>
        /// <param name="methodMappingContextItem">Context item to be loaded.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="local">Local variable in which the context item has to be stored.</param>
        [Obsolete]
        public virtual void EmitStoreContextItemIntoLocal( MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter, ref LocalVariableSymbol local, out bool mayBeNull )
        {
            #pragma warning disable 618

            ILocalStorage localStorage = LocalVariableStorage.Convert(local);
            this.EmitStoreContextItemIntoLocal(methodMappingContextItem, instructionWriter, ref localStorage, out mayBeNull);
            local = LocalVariableStorage.Convert(localStorage);
            
            #pragma warning restore 618
        }

        /// <summary>
        /// Emits code that stores in a specified storage the value of a context item.
        /// </summary>
        /// <param name="methodMappingContextItem">The method mapping context item.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="local">Local variable in which the context item has to be stored.</param>
        /// <param name="mayBeNull"><b>True</b> if the emitted code may put <b>null</b> on the stack (only possible when the current writer is
        /// a declarative advice writer). The value should then be tested for null.</param>
        public virtual void EmitStoreContextItemIntoLocal( MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter,
                                                           ref ILocalStorage local, out bool mayBeNull )
        {
            #pragma warning disable 618

            LocalVariableSymbol localVariable = LocalVariableStorage.Convert(local);
            this.EmitStoreContextItemIntoLocal(methodMappingContextItem, instructionWriter, ref localVariable, out mayBeNull);
            local = new LocalVariableStorage(localVariable);
            
            #pragma warning restore 618
        }

        /// <summary>
        /// Emits code that stores in a specified local variable the value of a context item, as well as a boolean value indicating
        /// whether it has been loaded from a context or not.
        /// </summary>
        /// <param name="methodMappingContextItem">Context item to be loaded.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="contextLocal">Local variable in which the context item has to be stored.</param>
        /// <param name="loadedFromContextLocal">Local variable in which to store the boolean value indicating whether the context item
        /// has been loaded from a context or not.</param>
        public void EmitStoreContextItemIntoLocal(MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter,
                                                  ref ILocalStorage contextLocal, out ILocalStorage loadedFromContextLocal)
        {
            bool mayBeNull;
            this.EmitStoreContextItemIntoLocal(methodMappingContextItem, instructionWriter, ref contextLocal, out mayBeNull);
            var contextVariable = LocalVariableStorage.Convert(contextLocal);

            if (mayBeNull)
            {
                var variable = instructionWriter.CurrentInstructionSequence.ParentInstructionBlock.DefineLocalVariable(
                    IntrinsicTypeSignature.GetInstance(IntrinsicType.Boolean, instructionWriter.MethodBody.Module),
                    DebuggerSpecialNames.GetVariableSpecialName("loadedFromContext", DebuggerSpecialVariableKind.ShortLived));

                // Caclulate |loadedFromContext = (contextItemVariable == null) == false
                instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, contextVariable);
                instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                instructionWriter.EmitInstruction(OpCodeNumber.Ceq); // null == null
                instructionWriter.EmitInstruction(OpCodeNumber.Ldc_I4_0);
                instructionWriter.EmitInstruction(OpCodeNumber.Ceq); // != null

                instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, variable);

                loadedFromContextLocal = new LocalVariableStorage(variable);
            }
            else
            {
                // Since we loaded from metadata, we know for sure that it's not null.
                loadedFromContextLocal = null;
            }

            contextLocal = new LocalVariableStorage(contextVariable);
        }


        /// <summary>
        /// Emits code that load context item. 
        /// </summary>
        /// <param name="methodMappingContextItem">Context item.</param>
        /// <param name="type">Type of the context item.</param>
        /// <param name="instructionWriter">Instruction writer</param>
        /// <param name="loadContextItemAction">Delegate to the code that must be emitted to restore the context item.</param>
        public void EmitLoadContextItem(MethodMappingContextItem methodMappingContextItem, ITypeSignature type, InstructionWriter instructionWriter, Action<InstructionWriter> loadContextItemAction)
        {
            ILocalStorage local = null;
            this.EmitStoreContextItemIntoLocalConditional(methodMappingContextItem, ref local, type, instructionWriter,
                                                          (instructionWriter2, local2) => local.EmitStore(instructionWriter2, loadContextItemAction));
            local.EmitLoad(instructionWriter);            
        }


        /// <summary>
        /// Emits code to store a context item in a local variable.
        /// </summary>
        /// <param name="methodMappingContextItem">Context item.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="contextItemLocal">Local variable where the item shoud be stored.</param>
        /// <param name="loadContextItemAction">Action that should be done when the item is not in the mapping.</param>
        [Obsolete]
        public void EmitStoreContextItemIntoLocalConditional( MethodMappingContextItem methodMappingContextItem, ref LocalVariableSymbol contextItemLocal, ITypeSignature contextItemType, InstructionWriter instructionWriter,
                                                              Action<InstructionWriter, LocalVariableSymbol> loadContextItemAction )
        {
            this.EmitStoreContextItemIntoLocalConditional( methodMappingContextItem, ref contextItemLocal, contextItemType, instructionWriter, loadContextItemAction, null );
        }

        /// <summary>
        /// Emits code to store a context item in a local variable.
        /// </summary>
        /// <param name="methodMappingContextItem">Context item.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="contextItemLocal">Local variable where the item shoud be stored.</param>
        /// <param name="loadContextItemAction">Code to emit when the item is not in the method mapping.</param>
        /// <param name="emitIfLoadedFromContextAction">Code to emit when the item is in the method mapping.</param>
        [Obsolete]
        public void EmitStoreContextItemIntoLocalConditional( MethodMappingContextItem methodMappingContextItem, ref LocalVariableSymbol contextItemLocal, ITypeSignature contextItemType, InstructionWriter instructionWriter,
                                                              Action<InstructionWriter, LocalVariableSymbol> loadContextItemAction, Action<InstructionWriter, LocalVariableSymbol> emitIfLoadedFromContextAction )
        {
            #pragma warning disable 618

            ILocalStorage adaptedLocal = LocalVariableStorage.Convert(contextItemLocal);

            this.EmitStoreContextItemIntoLocalConditional(methodMappingContextItem, ref adaptedLocal, contextItemType, instructionWriter,
                                                          LocalVariableStorage.Convert(loadContextItemAction),
                                                          LocalVariableStorage.Convert(emitIfLoadedFromContextAction));
            contextItemLocal = LocalVariableStorage.Convert(adaptedLocal);

            #pragma warning restore 618
        }

        /// <summary>
        /// Emits code to store a context item in a local variable.
        /// </summary>
        /// <param name="methodMappingContextItem">Context item.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="contextItemLocal">Local variable where the item shoud be stored.</param>
        /// <param name="loadContextItemAction">Action that should be done when the item is not in the mapping.</param>
        public void EmitStoreContextItemIntoLocalConditional(MethodMappingContextItem methodMappingContextItem, ref ILocalStorage contextItemLocal,
                                                              ITypeSignature contextItemType, InstructionWriter instructionWriter,
                                                              Action<InstructionWriter, ILocalStorage> loadContextItemAction)
        {
            this.EmitStoreContextItemIntoLocalConditional(methodMappingContextItem, ref contextItemLocal, contextItemType,
                                                          instructionWriter, loadContextItemAction, null);
        }

        /// <summary>
        /// Emits code to store a context item in a local variable.
        /// </summary>
        /// <param name="methodMappingContextItem">Context item.</param>
        /// <param name="instructionWriter">Instruction writer.</param>
        /// <param name="contextItemLocal">Local variable where the item shoud be stored.</param>
        /// <param name="loadContextItemAction">Code to emit when the item is not in the method mapping.</param>
        /// <param name="emitIfLoadedFromContextAction">Code to emit when the item is in the method mapping.</param>
        public void EmitStoreContextItemIntoLocalConditional(MethodMappingContextItem methodMappingContextItem, ref ILocalStorage contextItemLocal,
                                                             ITypeSignature contextItemType, InstructionWriter instructionWriter,
                                                             Action<InstructionWriter, ILocalStorage> loadContextItemAction,
                                                             Action<InstructionWriter, ILocalStorage> emitIfLoadedFromContextAction)
        {
            // Delegate to a two parameter version but ignore the second output parameter.
            ILocalStorage loadedFromContextLocal = null;
            this.EmitStoreContextItemIntoLocalConditional(methodMappingContextItem, ref contextItemLocal, ref loadedFromContextLocal,
                                                          contextItemType, instructionWriter, loadContextItemAction, emitIfLoadedFromContextAction);
        }

        /// <summary>
        /// Emits code to store a context item in a local variable.
        /// </summary>
        /// <param name="methodMappingContextItem">Context item.</param>
        /// <param name="loadedFromContextLocal">Local variable where the hidden bool value must be stored,
        /// indicating whether the object have been loaded from the metadata.</param>
        /// <param name="contextItemLocal">Local variable where the item shoud be stored.
        /// If this variable is not in scope yet, it will be created.</param>
        /// <param name="loadContextItemAction">Action that should be done when the item is not in the mapping.</param>
        /// <param name="emitIfLoadedFromContextAction">Code to emit when the item is in the method mapping.</param>
        public void EmitStoreContextItemIntoLocalConditional(MethodMappingContextItem methodMappingContextItem, ref ILocalStorage contextItemLocal,
                                                             ref ILocalStorage loadedFromContextLocal, ITypeSignature contextItemType, InstructionWriter instructionWriter,
                                                             Action<InstructionWriter, ILocalStorage> loadContextItemAction,
                                                             Action<InstructionWriter, ILocalStorage> emitIfLoadedFromContextAction)
        {
            // Check whether the item can be found in the array
            if ( this.MethodMapping.AvailableContextItems.Contains( methodMappingContextItem ) )
            {
                this.EmitStoreContextItemIntoLocal( methodMappingContextItem, instructionWriter, ref contextItemLocal, out loadedFromContextLocal );

                // If we really have a variable (not meta), test the return value.
                if (loadedFromContextLocal != null)
                {
                    InstructionSequence loadContextItemStart = instructionWriter.CurrentInstructionSequence;
                    InstructionSequence emitIfLoadedFromContextActionStart = (emitIfLoadedFromContextAction != null) ? loadContextItemStart.ParentInstructionBlock.AddInstructionSequence(null, NodePosition.After, loadContextItemStart) : null;

                    InstructionSequence joinSequence = loadContextItemStart.ParentInstructionBlock.AddInstructionSequence(
                        null,
                        NodePosition.After,
                        emitIfLoadedFromContextActionStart ?? loadContextItemStart);


                    var loadedFromContextVariable = LocalVariableStorage.Convert(loadedFromContextLocal);

                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, loadedFromContextVariable );

                    instructionWriter.EmitInstruction(OpCodeNumber.Ldc_I4_0);
                    instructionWriter.EmitInstruction(OpCodeNumber.Ceq);                    
                    instructionWriter.EmitBranchingInstruction( OpCodeNumber.Brfalse, emitIfLoadedFromContextActionStart ?? joinSequence );

                    // Emit context item loading.
                    loadContextItemAction( instructionWriter, contextItemLocal );
                    // Jump to the join sequence if we also have some additional code to emit.

                    if (emitIfLoadedFromContextAction != null)
                    {
                        instructionWriter.EmitBranchingInstruction( OpCodeNumber.Br, joinSequence );

                        instructionWriter.DetachInstructionSequence();
                        instructionWriter.AttachInstructionSequence( emitIfLoadedFromContextActionStart );

                        // Emit code for that kind of things.
                        emitIfLoadedFromContextAction(instructionWriter, contextItemLocal);
                    }

                    instructionWriter.DetachInstructionSequence();
                    instructionWriter.AttachInstructionSequence(joinSequence);
                }
            }
            else // The item is not available in the mapping.
            {
                // But first define the local, if it does not exist
                if (contextItemLocal == null)
                    contextItemLocal = this.MethodMapping.DefineLocalStorage(contextItemType, instructionWriter.MethodBody.RootInstructionBlock, null, true);

                // emit code that loads the item.
                loadContextItemAction(instructionWriter, contextItemLocal);
            }
        }

    }
}
