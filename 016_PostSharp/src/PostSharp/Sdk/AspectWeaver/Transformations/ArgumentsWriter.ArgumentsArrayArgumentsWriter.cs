/*
 * Emits the IL for an ArgumentsArray-backed arguments object, used when more than 8 parameters
 * remain after the ignored ones are removed. EmitCreateArguments builds an object[] of boxed
 * parameter values and passes it to the ArgumentsArray constructor. StoreArguments then keeps the
 * result in the base cache storage. Later loads and by-ref stores bypass the object and index a
 * local copy of its array. That local, shared by all emitters, is filled either during creation or
 * on first use by EnsureLoadArguments, and Reset clears it.
 */
using System;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    partial class ArgumentsWriter
    {
        /// <summary>
        /// An <see cref="ArgumentsWriter"/> for methods with more than 8 parameters (after eliminating
        /// the ignored parameters).
        /// </summary>
        private class ArrayArgumentsWriter : ArgumentsWriter
        {

            /// <summary>
            /// Local holding the object[] behind the arguments object; null until created or until
            /// first access after a Reset.
            /// </summary>
            private LocalVariableSymbol arrayLocal;
            private readonly IMethodSignature methodSignature;

            /// <summary>
            /// Counts only the kept parameters, so 12 parameters with one ignored at each end give
            /// 10 array slots.
            /// </summary>
            public ArrayArgumentsWriter( ILocalStorageProvider localStorageProvider, IMethodSignature methodSignature, int ignoredFirstParameters, int ignoredLastParameters )
                : base( localStorageProvider, methodSignature.Module.Cache.GetType( typeof( ArgumentsArray ) ), methodSignature.ParameterCount - ignoredFirstParameters - ignoredLastParameters, ignoredFirstParameters )
            {
                this.methodSignature = methodSignature;
            }

            /// <summary>
            /// Places the object[] local in the parent block of the current instruction sequence.
            /// </summary>
            private void DefineArrayLocal( InstructionWriter instructionWriter )
            {
                this.arrayLocal =
                    instructionWriter.CurrentInstructionSequence.ParentInstructionBlock.DefineLocalVariable(
                                new ArrayTypeSignature( instructionWriter.MethodBody.Module.Cache.GetIntrinsic( IntrinsicType.Object ) ),
                                DebuggerSpecialNames.GetVariableSpecialName( "array", DebuggerSpecialVariableKind.ShortLived ) );
            }

            public override void EmitCreateArguments( MethodMappingWriter methodMappingWriter, InstructionWriter instructionWriter )
            {
                // Creation is allowed only while no load mode is set; afterwards StoreArguments
                // switches the mode to Cache.
                if ( this.loadArgumentsKind != LoadArgumentsMode.None )
                    throw new InvalidOperationException();

                ModuleDeclaration module = instructionWriter.MethodBody.Module;

                this.StoreArguments( instructionWriter, 
                                iw =>
                                    {

                                        INamedType argumentsType = (INamedType) module.Cache.GetType( typeof( ArgumentsArray ) );
                                        IMethod ctor = module.FindMethod( argumentsType, ".ctor" );

                                        // Create object.
                                        iw.EmitInstructionInt32( OpCodeNumber.Ldc_I4, this.parameterCount );
                                        // Pushes a new object[] whose length equals the kept
                                        // parameter count.
                                        iw.EmitInstructionType( OpCodeNumber.Newarr, module.Cache.GetIntrinsic( IntrinsicType.Object ) );

                                        // Evaluate arguments.
                                        for ( int i = 0; i < this.parameterCount; i++ )
                                        {
                                            // Duplicates the array reference because stelem.ref
                                            // consumes one copy on each iteration.
                                            iw.EmitInstruction( OpCodeNumber.Dup );
                                            iw.EmitInstructionInt32( OpCodeNumber.Ldc_I4, i );
                                            // Array slot i holds signature parameter i plus the
                                            // ignored-first offset.
                                            methodMappingWriter.EmitLoadArgument( i + this.ignoredFirstParameters, iw );
                                            // Boxes using the parameter type with any managed
                                            // pointer stripped, so a by-ref parameter is stored by
                                            // its value type.
                                            iw.EmitConvertToObject( methodMappingWriter.MethodMapping.MethodSignature.GetParameterType( i + this.ignoredFirstParameters ).GetNakedType( TypeNakingOptions.IgnoreManagedPointers ) );
                                            iw.EmitInstruction( OpCodeNumber.Stelem_Ref );
                                        }

                                        // Bind to a variable.
                                        this.DefineArrayLocal( iw );


                                        // Keeps one array reference on the stack for the
                                        // constructor while the other is saved in the local, which
                                        // lets later EnsureLoadArguments calls skip re-reading the
                                        // array.
                                        iw.EmitInstruction( OpCodeNumber.Dup );
                                        iw.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.arrayLocal );

                                        // Create Arguments instance.
                                        iw.EmitInstructionMethod( OpCodeNumber.Newobj, ctor );

                                    } );
            }

            public override void EmitStoreByRefArgument( int index, InstructionWriter instructionWriter, Action<InstructionWriter> loadValueAction )
            {
                // Makes sure the array local is populated before it is indexed.
                this.EnsureLoadArguments( instructionWriter );

                // Get the argument's type.
                ITypeSignature argumentType = this.methodSignature.GetParameterType( index + this.ignoredFirstParameters );

                // Push the array on the stack.
                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.arrayLocal );

                // The array slot uses the relative index; only the type lookup above adds the
                // ignored-first offset.
                instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, index );

                // The value must be pushed after the array and index to match the stelem.ref
                // operand order.
                loadValueAction( instructionWriter );

                // Boxes the value, since the array stores object references.
                instructionWriter.EmitConvertToObject( argumentType.GetNakedType( TypeNakingOptions.IgnoreManagedPointers ) );

                instructionWriter.EmitInstruction( OpCodeNumber.Stelem_Ref );
            }


            public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
            {


                // The first access defines and fills the array local; later accesses reuse it.
                this.EnsureLoadArguments( instructionWriter );

                instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.arrayLocal );
                instructionWriter.EmitInstructionInt32( OpCodeNumber.Ldc_I4, index );
                instructionWriter.EmitInstruction( OpCodeNumber.Ldelem_Ref );
                // Unboxes or casts the element back to the parameter's type with any managed
                // pointer removed.
                instructionWriter.EmitConvertFromObject( this.methodSignature.GetParameterType( index + this.ignoredFirstParameters ).GetNakedType( TypeNakingOptions.IgnoreManagedPointers ) );
            }

            private void EnsureLoadArguments( InstructionWriter instructionWriter )
            {
                // Create a local variable to store the array. We could do work without but it would be slower.
                if ( this.arrayLocal == null )
                {
                    ModuleDeclaration module = instructionWriter.MethodBody.Module;

                    DefineArrayLocal( instructionWriter );

                    // Throws when no load mode has been configured, so a load mode must be set
                    // before the first access to an instance that did not create the arguments.
                    this.EmitLoadArguments( instructionWriter );
                    // Reads the object[] through the Arguments getter on ArgumentsArray.
                    instructionWriter.EmitInstructionMethod( OpCodeNumber.Call, module.FindMethod( (INamedType) module.Cache.GetType( typeof( ArgumentsArray ) ), "get_Arguments" ) );
                    instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, this.arrayLocal );
                }
            }

            public override void Reset()
            {
                base.Reset();
                // Forgets the local so the next access defines a new one and reloads the array.
                this.arrayLocal = null;
            }
        }
    }
}
