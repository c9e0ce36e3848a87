/*
 * Describes, for code woven into an interception method, where the intercepted call's instance,
 * arguments and context items live, and emits the IL that reaches them. The mapping's constructor
 * rebuilds the base mapping's generic map, method signature and instance types through an optional
 * direct generic map, and its nested Writer reads these back through Parent. The instance is
 * reached through argument 1 as a by-reference object slot. Argument access is handed to the
 * supplied ArgumentsWriter. Context items come from the argument at the index equal to the
 * parameter count, cast to the aspect-args type. The Writer caches the instance copy and the
 * aspect-args local it defines, and reuses them on later emissions.
 */
using System;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using System.Reflection;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal abstract partial class InterceptionTransformation
    {
        #region InterceptionMethodMapping

        /// <summary>
        /// Keeps the Task and MethodMappingInformation of the mapping it is built from, but
        /// replaces the generic map, signature and instance types with mapped copies; the two
        /// context-item keys passed to the constructor are the only ones the Writer accepts.
        /// </summary>
        protected abstract class InterceptionMethodMapping : MethodMapping
        {
            #region Fields

            private readonly GenericMap genericMap;
            private readonly ITypeSignature instanceType;
            /// <summary>
            /// Set only for non-static mappings whose base mapping is a value type, so IsValueType
            /// is true in exactly that case.
            /// </summary>
            private readonly ITypeSignature valueType;
            private readonly IMethodSignature methodSignature;
            /// <summary>
            /// The Writer compares context-item requests against this key and metadataGuid; any
            /// other key raises ArgumentException.
            /// </summary>
            private readonly MethodMappingContextItem methodMappingArgsGuid;
            private readonly MethodMappingContextItem metadataGuid;
            private readonly ITypeSignature metadataType;
            private readonly ITypeSignature aspectArgsType;
            /// <summary>
            /// Called on the aspect-args object to obtain the metadata context item; its result is
            /// stored in a local of metadataType.
            /// </summary>
            private readonly IMethod getMetadataMethod;

            #endregion

            #region Constructors

            protected InterceptionMethodMapping( MethodMapping baseMethodMapping, GenericMap? directGenericMap,
                                                 ArgumentsWriter argumentsWriter, MethodMappingContextItem methodMappingArgsGuid,
                                                 MethodMappingContextItem metadataGuid, ITypeSignature aspectArgsType, 
                                                 IMethod getMetadataMethod, ITypeSignature metadataType )
                : base( baseMethodMapping.Task, baseMethodMapping.MethodMappingInformation )
            {
                // Only argumentsWriter is checked; every argument operation of the Writer is
                // forwarded to it.
                if ( argumentsWriter == null )
                    throw new ArgumentNullException( "argumentsWriter" );

                // The generic map is composed whenever a direct map is given, even an empty one,
                // whereas the signature and instance types below are remapped only when that map
                // is also non-empty.
                this.genericMap = directGenericMap.HasValue
                                      ? baseMethodMapping.GenericMap.Apply( directGenericMap.Value )
                                      : baseMethodMapping.GenericMap;
                this.ArgumentsWriter = argumentsWriter;
                this.getMetadataMethod = getMetadataMethod;
                this.metadataType = metadataType;

                this.aspectArgsType = aspectArgsType;
                this.metadataGuid = metadataGuid;
                this.methodMappingArgsGuid = methodMappingArgsGuid;
                this.methodSignature = directGenericMap.HasValue && !directGenericMap.Value.IsEmpty
                                           ? baseMethodMapping.MethodSignature.MapGenericArguments( directGenericMap.Value )
                                           : baseMethodMapping.MethodSignature;
                // For static mappings instanceType and valueType stay null, so IsValueType is
                // false and EmitStoreInstance emits nothing.
                if ( !baseMethodMapping.MethodMappingInformation.IsStatic )
                {
                    this.instanceType = directGenericMap.HasValue && !directGenericMap.Value.IsEmpty
                                            ? baseMethodMapping.InstanceType.MapGenericArguments
                                                  ( directGenericMap.Value )
                                            : baseMethodMapping.InstanceType;
                    if ( baseMethodMapping.IsValueType )
                        this.valueType = directGenericMap.HasValue && !directGenericMap.Value.IsEmpty
                                             ? baseMethodMapping.InstanceValueType.MapGenericArguments(
                                                     directGenericMap.Value )
                                             : baseMethodMapping.InstanceValueType;
                }
            }

            #endregion

            #region Properties

            protected ArgumentsWriter ArgumentsWriter { get; private set; }

            public override GenericMap GenericMap
            {
                get { return this.genericMap; }
            }

            public override ITypeSignature InstanceValueType
            {
                get { return this.valueType; }
            }

            public override bool IsValueType
            {
                get { return this.valueType != null; }
            }

            public override IMethodSignature MethodSignature
            {
                get { return this.methodSignature; }
            }

            public override ITypeSignature InstanceType
            {
                get { return this.instanceType; }
            }

            #endregion

            #region Internal Classes

            /// <summary>
            /// Emits IL for one interception method body; instanceLocal and aspectArgsLocal are
            /// defined lazily in the body of the writer first passed in and reused on every later
            /// call.
            /// </summary>
            protected class Writer : MethodMappingWriter
            {
                #region Fields

                private readonly ArgumentsWriter argumentsWriter;
                /// <summary>
                /// Local holding a copy of a value-type instance, created by the first cast load;
                /// once set, later loads read it instead of argument 1.
                /// </summary>
                private LocalVariableSymbol instanceLocal;
                /// <summary>
                /// Local holding the cast aspect-args object, filled by the first
                /// EmitStoreContextItemIntoLocal call whatever item it asks for.
                /// </summary>
                private LocalVariableSymbol aspectArgsLocal;

                #endregion

                #region Constructors

                public Writer( InterceptionMethodMapping parent )
                    : base( parent )
                {
                    this.Parent = parent;
                    this.argumentsWriter = parent.ArgumentsWriter;
                }

                #endregion

                #region Properties

                protected InterceptionMethodMapping Parent { get; private set; }

                #endregion

                #region InstanceManagement

                /// <summary>
                /// Pushes null for static mappings. Otherwise it reads the object from the
                /// by-reference slot of argument 1 with ldobj of object. With cast set, a reference
                /// type is cast to instanceType and a value type yields the address of a local
                /// copy. Without cast, the boxed object is left as it is.
                /// </summary>
                public override void EmitLoadInstance( bool cast, InstructionWriter instructionWriter )
                {
                    if ( this.Parent.MethodMappingInformation.IsStatic )
                    {
                        instructionWriter.EmitInstruction( OpCodeNumber.Ldnull );
                        return;
                    }

                    // Once the value-type copy exists, a cast load pushes its address and a
                    // non-cast load boxes the local again, so the stack holds the same kind of
                    // value as on the first load.
                    if ( this.instanceLocal != null )
                    {
                        instructionWriter.EmitInstructionLocalVariable( cast ? OpCodeNumber.Ldloca : OpCodeNumber.Ldloc, this.instanceLocal );
                        if ( !cast )
                            instructionWriter.EmitInstructionType( OpCodeNumber.Box, this.Parent.valueType );
                        return;
                    }

                    bool isValueType = this.Parent.instanceType.BelongsToClassification( TypeClassifications.ValueType );
                    if ( isValueType )
                    {
                        // Only a cast load of a value type defines the local. Its address is
                        // pushed twice: one copy is consumed by cpobj below and the other is left
                        // on the stack as the result.
                        if ( cast )
                        {
                            this.instanceLocal = instructionWriter.MethodBody.RootInstructionBlock.DefineLocalVariable(
                                    this.Parent.valueType, DebuggerSpecialNames.GetVariableSpecialName( "instancePointer", DebuggerSpecialVariableKind.ShortLived ) );
                            instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloca, this.instanceLocal );
                            instructionWriter.EmitInstruction( OpCodeNumber.Dup );
                        }
                    }

                    // For a value-type instance loaded without cast, the boxed object is left on
                    // the stack and no local is created.
                    instructionWriter.EmitInstruction( OpCodeNumber.Ldarg_1 );
                    instructionWriter.EmitInstructionType(OpCodeNumber.Ldobj, instructionWriter.MethodBody.Module.Cache.GetIntrinsicBoxedType(IntrinsicType.Object));
                    if ( cast )
                    {
                        if ( isValueType )
                        {
                            // Unbox yields a pointer into the boxed value and cpobj copies it into
                            // the local whose address was duplicated above, leaving the stack as:
                            // local address.
                            instructionWriter.EmitInstructionType( OpCodeNumber.Unbox, this.Parent.valueType );
                            instructionWriter.EmitInstructionType( OpCodeNumber.Cpobj, this.Parent.valueType );
                        }
                        else
                        {
                            instructionWriter.EmitInstructionType( OpCodeNumber.Castclass, this.Parent.instanceType );
                        }
                    }
                }

                /// <summary>
                /// Writes a value back to the object slot of argument 1, and only for non-static
                /// value-type mappings. Reference-type instances are left alone. The value pushed
                /// by loadValueAction is boxed with valueType when cast is false, then stored with
                /// stobj of object.
                /// </summary>
                public override void EmitStoreInstance( bool cast, InstructionWriter writer,
                                                        Action<InstructionWriter> loadValueAction )
                {
                    if ( this.Parent.MethodMappingInformation.IsStatic || !this.Parent.IsValueType )
                        return;

                    writer.EmitInstruction( OpCodeNumber.Ldarg_1 );
                    loadValueAction( writer );
                    if ( !cast )
                        writer.EmitInstructionType( OpCodeNumber.Box, this.Parent.valueType );
                    writer.EmitInstructionType(OpCodeNumber.Stobj, writer.MethodBody.Module.Cache.GetIntrinsicBoxedType(IntrinsicType.Object));
                }

                #endregion

                #region Arguments

                /// <summary>
                /// Argument loads, address loads and by-ref stores are forwarded unchanged to the
                /// mapping's ArgumentsWriter, with the parameter order adjusted where that writer's
                /// signature differs.
                /// </summary>
                public override void EmitLoadArgument( int index, InstructionWriter instructionWriter )
                {
                    this.argumentsWriter.EmitLoadArgument( index, instructionWriter );
                }

                public override bool CanLoadArgumentAddress
                {
                    get { return this.argumentsWriter.CanLoadArgumentAddress; }
                }

                public override void EmitLoadArgumentAddress( int index, InstructionWriter instructionWriter )
                {
                    this.argumentsWriter.EmitLoadArgumentAddress( index, instructionWriter );
                }

                public override void EmitStoreByRefArgument( int index, Action<InstructionWriter> getValueAction,
                                                             InstructionWriter instructionWriter )
                {
                    this.argumentsWriter.EmitStoreByRefArgument( index, instructionWriter, getValueAction );
                }

                #endregion

                #region Context Items

                /// <summary>
                /// Both recognised keys produce a local of aspectArgsType, because for a metadata
                /// request this local caches the aspect arguments the metadata is read from, not
                /// the metadata itself.
                /// </summary>
                protected LocalVariableSymbol CreateContextItemLocal( MethodMappingContextItem methodMappingContextItem,
                                                                InstructionWriter instructionWriter )
                {
                    if (methodMappingContextItem == this.Parent.methodMappingArgsGuid)
                        return instructionWriter.MethodBody.RootInstructionBlock.DefineLocalVariable(this.Parent.aspectArgsType, 
                            DebuggerSpecialNames.GetVariableSpecialName("aspectArgs", DebuggerSpecialVariableKind.ShortLived));
                    if ( methodMappingContextItem == this.Parent.metadataGuid )
                        return instructionWriter.MethodBody.RootInstructionBlock.DefineLocalVariable( this.Parent.aspectArgsType, 
                            DebuggerSpecialNames.GetVariableSpecialName("aspectArgs", DebuggerSpecialVariableKind.ShortLived ) );
                    throw new ArgumentException();
                }

                /// <summary>
                /// Stores the requested context item into local, defining that local when it is
                /// null, and always reports mayBeNull as true.
                /// </summary>
                public override void EmitStoreContextItemIntoLocal( MethodMappingContextItem methodMappingContextItem,
                                                                    InstructionWriter instructionWriter,
                                                                    ref LocalVariableSymbol local, out bool mayBeNull )
                {
                    mayBeNull = true;

                    // We have to store the aspectArgs array preventively, because metadata may depend on it.
                    if (this.aspectArgsLocal == null)
                    {

                        // When the first request is for the arguments, the caller's local doubles
                        // as the cache, so a later request for that same local emits no copy.
                        if (methodMappingContextItem == this.Parent.methodMappingArgsGuid)
                        {
                            // If the request is for aspectArguments, store it directly in the requested local variable.
                            if (local == null) local = this.CreateContextItemLocal(methodMappingContextItem, instructionWriter);
                            this.aspectArgsLocal = local;
                        }
                        else
                        {
                            // If the request is for metadata, store it in a new variable.
                            this.aspectArgsLocal = this.CreateContextItemLocal(methodMappingContextItem, instructionWriter);
                        }
                        
                        // Loads the argument whose index equals the declared parameter count,
                        // which is the last declared parameter when argument 0 is the instance
                        // pointer, then casts it to aspectArgsType and caches it.
                        instructionWriter.EmitInstructionByte(OpCodeNumber.Ldarg_S, (byte) instructionWriter.MethodBody.Method.Parameters.Count);
                        instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, this.Parent.aspectArgsType);
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, this.aspectArgsLocal);
                    }

                    // The emitted code stores null into the metadata local when the aspect-args
                    // local is null, and otherwise stores the result of getMetadataMethod called
                    // on the aspect arguments.
                    if (methodMappingContextItem == this.Parent.metadataGuid)
                    {
                        if (local == null)
                            local = instructionWriter.MethodBody.RootInstructionBlock.DefineLocalVariable(this.Parent.metadataType,
                                                                                                          DebuggerSpecialNames
                                                                                                                  .GetVariableSpecialName
                                                                                                                  (null,
                                                                                                                   DebuggerSpecialVariableKind
                                                                                                                           .ShortLived));

                        // Two empty sequences are inserted after the current one, nullSequence and
                        // then endSequence. The brtrue below jumps to nullSequence, which holds
                        // the non-null path, and both paths continue in endSequence.
                        InstructionSequence sequence = instructionWriter.CurrentInstructionSequence;
                        InstructionSequence nullSequence =
                            sequence.ParentInstructionBlock.AddInstructionSequence( null, NodePosition.After, sequence );
                        InstructionSequence endSequence =
                            sequence.ParentInstructionBlock.AddInstructionSequence( null, NodePosition.After, nullSequence );
                        instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.aspectArgsLocal );
                        instructionWriter.EmitBranchingInstruction( OpCodeNumber.Brtrue, nullSequence );
                        instructionWriter.EmitInstruction( OpCodeNumber.Ldnull );
                        instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, local );
                        instructionWriter.EmitBranchingInstruction( OpCodeNumber.Br, endSequence );
                        instructionWriter.DetachInstructionSequence();

                        instructionWriter.AttachInstructionSequence( nullSequence );
                        instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, this.aspectArgsLocal );
                        instructionWriter.EmitInstructionMethod( OpCodeNumber.Call,
                                                                 this.Parent.getMetadataMethod );
                        instructionWriter.EmitInstructionLocalVariable( OpCodeNumber.Stloc, local );
                        instructionWriter.DetachInstructionSequence();

                        // The writer is left attached to endSequence so the caller keeps emitting
                        // after the point where the two paths join.
                        instructionWriter.AttachInstructionSequence( endSequence );
                    }
                    else if (methodMappingContextItem == this.Parent.methodMappingArgsGuid)
                    {
                        // A null local takes the cached local, so nothing is emitted; a different
                        // local receives a copy of the cached reference.
                        if (local == null) local = this.aspectArgsLocal;
                        if (Object.ReferenceEquals(this.aspectArgsLocal, local))
                        {
                            // The arguments list has already been
                            // assigned to the right variable.
                        }
                        else
                        {
                            // Copy the argument list into the right variable.
                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloc, this.aspectArgsLocal);
                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Stloc, local);
                        }
                    }
                    else
                    {
                        throw new ArgumentException();
                    }
                }

                #endregion
            }

            #endregion
        }
        #endregion
    }
}
