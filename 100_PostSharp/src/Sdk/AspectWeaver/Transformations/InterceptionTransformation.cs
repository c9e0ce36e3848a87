/*
 * Provides an abstract base for method-body transformations whose emitted code reaches the target
 * instance, the arguments and the aspect context indirectly. InterceptionMethodMapping is built
 * from an existing MethodMapping, optionally re-mapping its generic arguments, and exposes the
 * resulting signature, instance type and value type. Its nested Writer emits IL in a body where
 * argument 1 refers to an object slot holding the instance, and where argument access goes through
 * a cloned ArgumentsWriter. That body's aspect-args object is the argument whose index equals the
 * parameter count. The Writer keeps per-body state: a local copy of a value-type instance and the
 * cached aspect-args storage.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.ImplementationDetection;
using PostSharp.Sdk.PostSharpInternals;
using PostSharp.Sdk.PostSharpInternals.DynamicCastOptimization;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Its constructor only forwards the weaver to MethodBodyTransformation; the
    /// interception-specific behaviour lives in the nested instance and mapping types.
    /// </summary>
    internal abstract class InterceptionTransformation : MethodBodyTransformation
    {
        protected InterceptionTransformation(AspectWeaver aspectWeaver)
            :
                base(aspectWeaver)
        {
        }

        /// <summary>
        /// Per-instance base for interception transformations; its two constructors forward to the
        /// matching MethodBodyTransformationInstance constructors, and RedirectInfo is its only
        /// other member.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        protected abstract class InterceptionTransformationInstance : MethodBodyTransformationInstance
        {
            protected InterceptionTransformationInstance(InterceptionTransformation parent,
                AspectWeaverInstance aspectWeaverInstance)
                :
                    base(parent, aspectWeaverInstance)
            {

            }

            protected InterceptionTransformationInstance(InterceptionTransformation parent,
                AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes)
                :
                    base(parent, aspectWeaverInstance, symJoinPointAttributes)
            {

            }

            /// <summary>
            /// Immutable holder that groups an instruction block with its leave branch target, the
            /// method mapping used for it and the variable receiving the return value; each field
            /// is set once in the constructor.
            /// </summary>
            protected class RedirectInfo
            {
                public readonly InstructionBlock InstructionBlock;
                public readonly InstructionSequence LeaveBranchTarget;
                public readonly MethodMapping MethodMapping;
                public readonly LocalVariableSymbol ReturnVariable;

                public RedirectInfo(InstructionBlock instructionBlock,
                                    InstructionSequence leaveBranchTarget,
                                    MethodMapping methodMapping, LocalVariableSymbol returnVariable)
                {
                    this.InstructionBlock = instructionBlock;
                    this.ReturnVariable = returnVariable;
                    this.MethodMapping = methodMapping;
                    this.LeaveBranchTarget = leaveBranchTarget;
                }
            }
        }

        /// <summary>
        /// Method mapping derived from a base mapping, with the generic context optionally narrowed
        /// by a direct generic map and with writers that read the instance, arguments and aspect
        /// context indirectly.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
        protected abstract class InterceptionMethodMapping : MethodMapping
        {
            /// <summary>
            /// The base mapping's generic map, composed with the direct map whenever one is
            /// supplied, even an empty one.
            /// </summary>
            private readonly GenericMap genericMap;
            /// <summary>
            /// Stays null for static methods, so InstanceType then returns null.
            /// </summary>
            private readonly ITypeSignature instanceType;
            /// <summary>
            /// Non-null only for a non-static method on a value type; IsValueType is derived from
            /// this field alone.
            /// </summary>
            private readonly ITypeSignature valueType;
            private readonly IMethodSignature methodSignature;

            /// <summary>
            /// The args item and the metadata item are the only context items the writer accepts;
            /// any other item makes it throw ArgumentOutOfRangeException.
            /// </summary>
            private readonly MethodMappingContextItem methodMappingArgsGuid;
            private readonly MethodMappingContextItem metadataGuid;

            private readonly ITypeSignature metadataType;
            private readonly ITypeSignature aspectArgsType;
            /// <summary>
            /// Called with the aspect-args object to obtain the metadata value when the metadata
            /// context item is requested.
            /// </summary>
            private readonly IMethod getMetadataMethod;

            protected InterceptionMethodMapping(MethodMapping baseMethodMapping,
                                                GenericMap? directGenericMap,
                                                ArgumentsWriter argumentsWriter,
                                                MethodMappingContextItem methodMappingArgsGuid,
                                                MethodMappingContextItem metadataGuid,
                                                ITypeSignature aspectArgsType,
                                                IMethod getMetadataMethod,
                                                ITypeSignature metadataType)
                : base(baseMethodMapping.Task, baseMethodMapping.MethodMappingInformation)
            {
                // Only argumentsWriter is checked here; every other argument is stored as given.
                if (argumentsWriter == null)
                {
                    throw new ArgumentNullException("argumentsWriter");
                }

                // Apply runs whenever a direct map is present, while the signature and types below
                // are re-mapped only when that map is also non-empty.
                if (directGenericMap != null)
                {
                    genericMap = baseMethodMapping.GenericMap.Apply(directGenericMap.Value);
                }
                else
                {
                    genericMap = baseMethodMapping.GenericMap;
                }

                this.ArgumentsWriter = argumentsWriter;
                this.getMetadataMethod = getMetadataMethod;
                this.metadataType = metadataType;
                this.aspectArgsType = aspectArgsType;
                this.metadataGuid = metadataGuid;
                this.methodMappingArgsGuid = methodMappingArgsGuid;

                // For an absent or empty direct map the base signature object is reused without
                // re-mapping.
                if (directGenericMap != null && !directGenericMap.Value.IsEmpty)
                {
                    methodSignature = baseMethodMapping.MethodSignature.MapGenericArguments(directGenericMap.Value);
                }
                else
                {
                    methodSignature = baseMethodMapping.MethodSignature;
                }

                // For a static method neither instanceType nor valueType is assigned, so both stay
                // null and IsValueType is false.
                if (!(baseMethodMapping.MethodMappingInformation.IsStatic))
                {
                    if (directGenericMap != null && !directGenericMap.Value.IsEmpty)
                    {
                        instanceType = baseMethodMapping.InstanceType.MapGenericArguments(directGenericMap.Value);
                    }
                    else
                    {
                        instanceType = baseMethodMapping.InstanceType;
                    }

                    // For a reference-type instance valueType stays null, which makes IsValueType
                    // false.
                    if (baseMethodMapping.IsValueType)
                    {
                        if (directGenericMap != null && !directGenericMap.Value.IsEmpty)
                        {
                            valueType = baseMethodMapping.InstanceValueType.MapGenericArguments(directGenericMap.Value);
                        }
                        else
                        {
                            valueType = baseMethodMapping.InstanceValueType;
                        }
                    }
                }
            }

            /// <summary>
            /// Acts as a template: each Writer works on its own clone of it rather than on this
            /// instance.
            /// </summary>
            protected ArgumentsWriter ArgumentsWriter { get; private set; }

            public override GenericMap GenericMap
            {
                get
                {
                    return genericMap;
                }
            }

            public override ITypeSignature InstanceValueType
            {
                get
                {
                    return valueType;
                }
            }

            /// <summary>
            /// Computed from valueType, so it is false for static methods and reference-type
            /// instances regardless of the base mapping.
            /// </summary>
            public override bool IsValueType
            {
                get
                {
                    return (valueType != null);
                }
            }

            public override IMethodSignature MethodSignature
            {
                get
                {
                    return methodSignature;
                }
            }

            public override ITypeSignature InstanceType
            {
                get
                {
                    return instanceType;
                }
            }

            /// <summary>
            /// Emits IL for a body that receives the instance through a reference in argument 1 and
            /// the aspect-args object as the argument at index Parameters.Count.
            /// </summary>
            [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes")]
            protected class Writer : MethodMappingWriter
            {
                /// <summary>
                /// Private clone of the parent's template, so argument state built up by this
                /// writer does not reach the parent or other writers.
                /// </summary>
                private ArgumentsWriter argumentsWriter;
                /// <summary>
                /// Local copy of a value-type instance, created on the first cast load; once set,
                /// later loads read this copy instead of the slot behind argument 1.
                /// </summary>
                private LocalVariableSymbol instanceLocal;

                /// <summary>
                /// Storage of the aspect-args object, filled once per writer on the first
                /// context-item request and reused afterwards.
                /// </summary>
                private ILocalStorage aspectArgsLocal;

                public Writer(InterceptionMethodMapping parent) :
                    base(parent)
                {
                    this.Parent = parent;

                    this.argumentsWriter = parent.ArgumentsWriter.Clone();
                }

                protected InterceptionMethodMapping Parent { get; private set; }

                public override MethodMappingWriter Clone()
                {
                    // The clone gets its own fresh ArgumentsWriter copy so the two writers do not
                    // share argument state.
                    Writer writer = (Writer) base.Clone();
                    writer.argumentsWriter = this.argumentsWriter.Clone();
                    return writer;
                }

                public override void EmitLoadInstance(bool cast, InstructionWriter instructionWriter)
                {
                    // Static methods have no instance, so null is pushed in its place.
                    if (this.Parent.MethodMappingInformation.IsStatic)
                    {
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
                        return;
                    }

                    // A previous cast load already copied the struct. With cast the local's
                    // address is pushed; without cast the struct is read back and boxed, giving an
                    // object.
                    if (this.instanceLocal != null)
                    {
                        instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, this.instanceLocal);
                        if (!cast)
                        {
                            instructionWriter.EmitInstructionType(OpCodeNumber.Ldobj, this.Parent.valueType);
                            instructionWriter.EmitInstructionType(OpCodeNumber.Box, this.Parent.valueType);
                        }
                    }
                    else
                    {
                        bool isValueType = this.Parent.IsValueType;

                        // On the first cast load of a value type, the new local's address is
                        // pushed twice: one copy is the cpobj destination, the other stays as the
                        // result.
                        if (isValueType && cast)
                        {
                            this.instanceLocal = instructionWriter.MethodBody.RootInstructionBlock.DefineLocalVariable(
                                this.Parent.valueType,
                                DebuggerSpecialNames.GetVariableSpecialName(instructionWriter.MethodBody.Domain,
                                                                            "instancePointer",
                                                                            DebuggerSpecialVariableKind.ShortLived));

                            instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, this.instanceLocal);
                            instructionWriter.EmitInstruction(OpCodeNumber.Dup);
                        }

                        // Argument 1 refers to an object slot; ldobj of Object reads the boxed
                        // struct or the object reference stored there.
                        instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_1);
                        instructionWriter.EmitInstructionType(OpCodeNumber.Ldobj,
                                                              instructionWriter.MethodBody.Module.Cache.GetIntrinsicBoxedType(
                                                                  IntrinsicType.Object));

                        // Value type with cast: stack [&local, &local, obj] → unbox → [&local,
                        // &local, &box] → cpobj copies the box into the local → [&local]. A
                        // reference type gets castclass to instanceType. Without cast the object
                        // is left as read, which for a value type is the box.
                        if (cast)
                        {
                            if (isValueType)
                            {
                                instructionWriter.EmitInstructionType(OpCodeNumber.Unbox, this.Parent.valueType);
                                instructionWriter.EmitInstructionType(OpCodeNumber.Cpobj, this.Parent.valueType);
                            }
                            else
                            {
                                instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, this.Parent.instanceType);
                            }
                        }
                    }
                }

                public override void EmitStoreInstance(bool cast, InstructionWriter writer, Action<InstructionWriter> loadValueAction)
                {
                    // Static methods have nothing to write back.
                    if (this.Parent.MethodMappingInformation.IsStatic)
                        return;

                    // Only value types are written back: cast loads copy the struct into
                    // instanceLocal, so changes to that copy are not seen in the box until it is
                    // stored again.
                    if (!this.Parent.IsValueType)
                        return;

                    // The slot address must be pushed before the value so that stobj receives them
                    // in the order address, value.
                    writer.EmitInstruction(OpCodeNumber.Ldarg_1);
                    loadValueAction(writer);

                    // Without cast the value pushed by loadValueAction is read as a valueType
                    // address and boxed; with cast it is stored in the slot as pushed.
                    if (!cast)
                    {
                        writer.EmitInstructionType(OpCodeNumber.Ldobj, this.Parent.valueType);
                        writer.EmitInstructionType(OpCodeNumber.Box, this.Parent.valueType);
                    }

                    writer.EmitInstructionType(OpCodeNumber.Stobj,
                                               writer.MethodBody.Module.Cache.GetIntrinsicBoxedType(IntrinsicType.Object));
                }

                /// <summary>
                /// Argument reads, address loads and by-ref stores all go through this writer's
                /// ArgumentsWriter copy.
                /// </summary>
                public override void EmitLoadArgument(int index, InstructionWriter instructionWriter)
                {
                    this.argumentsWriter.EmitLoadArgument(index, instructionWriter);
                }

                public override bool CanLoadArgumentAddress
                {
                    get
                    {
                        return this.argumentsWriter.CanLoadArgumentAddress;
                    }
                }

                public override void EmitLoadArgumentAddress(int index, InstructionWriter instructionWriter)
                {
                    this.argumentsWriter.EmitLoadArgumentAddress(index, instructionWriter);
                }

                public override void EmitStoreByRefArgument(int index, Action<InstructionWriter> getValueAction, InstructionWriter instructionWriter)
                {
                    // The by-ref store maps onto EmitStoreArgument, which takes the writer before
                    // the value action.
                    this.argumentsWriter.EmitStoreArgument(index, instructionWriter, getValueAction);
                }

                /// <summary>
                /// Both recognized items get a new local storage of the aspect-args type, named
                /// "aspectArgs" and defined in the root block; any other item throws.
                /// </summary>
                protected ILocalStorage CreateContextItemStorage(MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter)
                {
                    if (methodMappingContextItem == this.Parent.methodMappingArgsGuid)
                    {
                        return MethodMapping.DefineLocalStorage(this.Parent.aspectArgsType,
                                                                instructionWriter.MethodBody.RootInstructionBlock,
                                                                "aspectArgs", true);
                    }
                    else if (methodMappingContextItem == this.Parent.metadataGuid)
                    {
                        return MethodMapping.DefineLocalStorage(this.Parent.aspectArgsType,
                                                                instructionWriter.MethodBody.RootInstructionBlock,
                                                                "aspectArgs", true);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("methodMappingContextItem");
                    }
                }

                /// <summary>
                /// Stores the requested context item into a local, loading the aspect-args object
                /// at most once per writer and computing the metadata value only when that object
                /// is non-null.
                /// </summary>
                public override void EmitStoreContextItemIntoLocal(MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter, ref ILocalStorage local, out bool mayBeNull)
                {
                    // Reported as possibly null on every path, since the aspect-args argument and
                    // the metadata local can both hold null.
                    mayBeNull = true;

                    // The aspect-args load is emitted only on the first request; later requests
                    // reuse aspectArgsLocal.
                    if (this.aspectArgsLocal == null)
                    {
                        // For the args item the caller's local, or a new one returned through ref,
                        // becomes the cache, so the caller and writer share it. For the metadata
                        // item a separate storage is created, which keeps the caller's local free
                        // for the metadata value.
                        if (methodMappingContextItem == this.Parent.methodMappingArgsGuid)
                        {
                            if (local == null)
                            {
                                local = CreateContextItemStorage(methodMappingContextItem, instructionWriter);
                            }
                            this.aspectArgsLocal = local;
                        }
                        else
                        {
                            this.aspectArgsLocal = CreateContextItemStorage(methodMappingContextItem, instructionWriter);
                        }

                        // Loads the argument whose index equals the parameter count and casts it
                        // to the aspect-args type; for example, with three declared parameters
                        // this emits ldarg.s 3.
                        this.aspectArgsLocal.EmitStore(instructionWriter, writer =>
                        {
                            writer.EmitInstructionByte(OpCodeNumber.Ldarg_S, (byte)writer.MethodBody.Method.Parameters.Count);

                            writer.EmitInstructionType(OpCodeNumber.Castclass, this.Parent.aspectArgsType);
                        });
                    }

                    if (methodMappingContextItem == this.Parent.metadataGuid)
                    {
                        if (local == null)
                        {
                            local = MethodMapping.DefineLocalStorage(this.Parent.metadataType, instructionWriter.MethodBody.RootInstructionBlock, null, true);
                        }

                        // Layout becomes current → lazyLoad → oldSequence. The current sequence
                        // branches to lazyLoad when aspect-args is non-null; otherwise it stores
                        // null into the metadata local and jumps to oldSequence.
                        InstructionSequence originalCurrentSequence = instructionWriter.CurrentInstructionSequence;

                        InstructionSequence lazyLoad =
                            originalCurrentSequence.ParentInstructionBlock.AddInstructionSequence(null,
                                                                                                  NodePosition.After,
                                                                                                  originalCurrentSequence);

                        InstructionSequence oldSequence =
                            originalCurrentSequence.ParentInstructionBlock.AddInstructionSequence(null,
                                                                                                  NodePosition.After,
                                                                                                  lazyLoad);

                        this.aspectArgsLocal.EmitLoad(instructionWriter);
                        instructionWriter.EmitBranchingInstruction(OpCodeNumber.Brtrue, lazyLoad);

                        local.EmitStore(instructionWriter,
                                        writer =>
                                        writer.EmitInstruction(OpCodeNumber.Ldnull));

                        instructionWriter.EmitBranchingInstruction(OpCodeNumber.Br, oldSequence);
                        // The current sequence ends here so that lazyLoad can be attached and
                        // filled separately.
                        instructionWriter.DetachInstructionSequence();

                        instructionWriter.AttachInstructionSequence(lazyLoad);
                        // lazyLoad stores the result of getMetadataMethod called on the
                        // aspect-args object; it ends without a branch and falls through to
                        // oldSequence, which follows it in the block.
                        local.EmitStore(instructionWriter, writer =>
                                                           {
                                                               this.aspectArgsLocal.EmitLoad(instructionWriter);
                                                               instructionWriter.EmitInstructionMethod(
                                                                   OpCodeNumber.Call,
                                                                   this.Parent.getMetadataMethod);
                                                           });
                        instructionWriter.DetachInstructionSequence();

                        // Later emission continues in oldSequence, where the null path and the
                        // lazy-load path join.
                        instructionWriter.AttachInstructionSequence(oldSequence);
                    }
                    else if (methodMappingContextItem == this.Parent.methodMappingArgsGuid)
                    {
                        // With no local requested the cached aspect-args storage is handed back;
                        // when the caller supplied a different local, the cached value is copied
                        // into it.
                        if (local == null)
                        {
                            local = this.aspectArgsLocal;
                        }
                        if (!ReferenceEquals(this.aspectArgsLocal, local))
                        {
                            local.EmitStore(instructionWriter, writer =>
                                                                {
                                                                    this.aspectArgsLocal.EmitLoad(writer);
                                                                });
                        }
                    }
                    else
                    {
                        // Any item other than the two recognized ones is rejected, although the
                        // aspect-args load above has already been emitted by then.
                        throw new ArgumentOutOfRangeException("methodMappingContextItem");
                    }
                }
            }
        }
    }
}
