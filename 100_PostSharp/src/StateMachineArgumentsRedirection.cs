/*
 * Redirects a method body transformation into a state machine's MoveNext method. GetRedirection
 * wraps the base method mapping in a MoveNextMethodMapping, builds a redirection over the
 * configured block, sequence and local, and attaches a handler that carries the context locals.
 * The mapping reaches the instance through the state machine's instance field and the arguments
 * through an Arguments object in the arguments field; both are loaded from ldarg.0. Signatures are
 * remapped through the state machine's public-to-MoveNext generic map. Persistent local storage
 * becomes new private fields on the state machine type.
 */
using System;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

internal class StateMachineArgumentsRedirection : StateMachineRedirectionBase
{
    public FieldDefDeclaration ArgumentsField { get; set; }

    public LocalVariableSymbol FirstContextLocal { get; set; }

    public LocalVariableSymbol SecondContextLocal { get; set; }

    public LocalVariableSymbol ThirdContextLocal { get; set; }

    public LocalVariableSymbol FirstAuxiliaryLocal { get; set; }

    public LocalVariableSymbol SecondAuxiliaryLocal { get; set; }

    public InstructionBlock RedirectionBlock { get; set; }

    public InstructionSequence RedirectionSequence { get; set; }

    public LocalVariableSymbol RedirectionLocal { get; set; }

    /// <summary>
    /// Every property used here must be set before the call. Each call builds a fresh mapping and
    /// redirection, so no writer state is shared between calls.
    /// </summary>
    public MethodBodyTransformationRedirection GetRedirection(MethodBodyTransformationContext context)
    {
        MethodMapping methodMapping = new MoveNextMethodMapping(context.MethodMapping, this.StateMachine.StateMachineType, this.StateMachine.PublicToMoveNextGenericMap, this.StateMachine.InstanceField, this.ArgumentsField);
        MethodBodyTransformationRedirection redirection = new MethodBodyTransformationRedirection(this.RedirectionBlock, this.RedirectionSequence, methodMapping, this.RedirectionLocal);
        // Only the three context locals are supplied; the remaining slots are passed null and 0,
        // and this object is passed as the redirection.
        StateMachineTransformationContext stateMachineContext = new StateMachineTransformationContext(this.StateMachine, this.FirstContextLocal, this.SecondContextLocal, this.ThirdContextLocal, null, null, null, null, 0, this);
        redirection.AddHandler(new StateMachineRedirectionHandler(stateMachineContext));
        return redirection;
    }

    /// <summary>
    /// Presents the original method's view (instance, arguments, signature) to code woven into
    /// MoveNext, which runs as an instance method of the state machine.
    /// </summary>
    private class MoveNextMethodMapping : MethodMapping
    {
        protected readonly TypeDefDeclaration stateMachineType;
        protected readonly IField instanceField;
        protected readonly GenericMap genericMap;
        protected readonly ArgumentsWriter argumentsWriter;
        protected readonly ITypeSignature instanceType;
        protected readonly ITypeSignature instanceValueType;
        protected readonly IMethodSignature methodSignature;

        public MoveNextMethodMapping(MethodMapping baseMethodMapping, TypeDefDeclaration stateMachineTypeDef, GenericMap directGenericMap, FieldDefDeclaration instanceField, FieldDefDeclaration argumentsField)
            : base(baseMethodMapping.Task, baseMethodMapping.MethodMappingInformation)
        {
            this.stateMachineType = stateMachineTypeDef;
            // Composes the base generic map with the direct map, so type parameters resolve in the
            // state machine's generic context.
            this.genericMap = baseMethodMapping.GenericMap.Apply(directGenericMap);
            // Uses the canonical generic instance, so the emitted ldfld and stfld target the field
            // on the state machine type instantiated with its own generic parameters.
            this.instanceField = GenericHelper.GetCanonicalGenericInstance(instanceField);
            // An empty direct map needs no remapping, so the base signature is reused as is.
            this.methodSignature = directGenericMap.IsEmpty ? baseMethodMapping.MethodSignature : baseMethodMapping.MethodSignature.MapGenericArguments(directGenericMap);

            // Static methods leave instanceType and instanceValueType null.
            if (!baseMethodMapping.MethodMappingInformation.IsStatic)
            {
                this.instanceType = directGenericMap.IsEmpty ? baseMethodMapping.InstanceType : baseMethodMapping.InstanceType.MapGenericArguments(directGenericMap);

                if (baseMethodMapping.IsValueType)
                {
                    // IsValueType is derived from this field being non-null, so it is set only for
                    // value-type instances.
                    this.instanceValueType = directGenericMap.IsEmpty ? baseMethodMapping.InstanceValueType : baseMethodMapping.InstanceValueType.MapGenericArguments(directGenericMap);
                }
            }

            IField argumentsFieldInstance = GenericHelper.GetCanonicalGenericInstance(argumentsField);
            this.argumentsWriter = ArgumentsWriter.GetArgumentsWriter(baseMethodMapping, this.methodSignature);
            // The Arguments object is read from the state machine's arguments field through
            // `this`: ldarg.0 followed by ldfld.
            this.argumentsWriter.SetLoadArgumentsAction(
                writer =>
                {
                    writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                    writer.EmitInstructionField(OpCodeNumber.Ldfld, argumentsFieldInstance);
                },
                baseMethodMapping.Module.Cache.GetType(typeof(Arguments)));
        }

        public override GenericMap GenericMap => this.genericMap;

        public override IMethodSignature MethodSignature => this.methodSignature;

        public override ITypeSignature InstanceType => this.instanceType;

        public override bool IsValueType => this.instanceValueType != null;

        public override ITypeSignature InstanceValueType => this.instanceValueType;

        public override MethodMappingWriter CreateWriter()
        {
            return new MoveNextMethodMappingWriter(this);
        }

        /// <summary>
        /// Persistent storage becomes a private field on the state machine type, named with a
        /// special debugger name made unique among existing fields. Non-persistent storage falls
        /// back to the base implementation.
        /// </summary>
        public override ILocalStorage DefineLocalStorage(ITypeSignature type, InstructionBlock block, string name = null, bool persistent = true)
        {
            if (persistent)
            {
                FieldDefDeclaration field = new FieldDefDeclaration
                {
                    Name = this.stateMachineType.Fields.GetUniqueName(DebuggerSpecialNames.GetDeclarationSpecialName(name, null, DebuggerSpecialDeclarationKind.Other)),
                    Attributes = FieldAttributes.Private,
                    FieldType = type
                };
                this.stateMachineType.Fields.Add(field);
                return new FieldLocalStorage(GenericHelper.GetCanonicalGenericInstance(field));
            }

            return base.DefineLocalStorage(type, block, name, false);
        }

        protected class MoveNextMethodMappingWriter : MethodMappingWriter
        {
            private ArgumentsWriter argumentsWriter;
            private readonly MoveNextMethodMapping parent;
            /// <summary>
            /// Caches a local holding a copy of a value-type instance after the first by-reference
            /// load. Later loads read this copy instead of the field.
            /// </summary>
            private LocalVariableSymbol instanceCopyLocal;

            public MoveNextMethodMappingWriter(MoveNextMethodMapping parent) : base(parent)
            {
                this.parent = parent;
                // Cloned so that this writer's argument-writing state is not shared with the
                // parent mapping or with other writers.
                this.argumentsWriter = parent.argumentsWriter.Clone();
            }

            public override bool CanLoadArgumentAddress => this.argumentsWriter.CanLoadArgumentAddress;

            /// <summary>
            /// For a static method this pushes null. Once a copy local exists, it pushes the copy's
            /// address, or the copy boxed. On a first by-reference load of a value type, the stack
            /// goes ldloca (addr), dup (addr, addr), ldarg.0/ldfld (addr, addr, boxed), unbox
            /// (addr, addr, ptr), and cpobj copies into the local, leaving one addr. A by-reference
            /// load of a reference type is cast to instanceType. A by-value load leaves the field
            /// value as loaded.
            /// </summary>
            public override void EmitLoadInstance(bool byReference, InstructionWriter writer)
            {
                if (this.parent.MethodMappingInformation.IsStatic)
                {
                    writer.EmitInstruction(OpCodeNumber.Ldnull);
                    return;
                }

                if (this.instanceCopyLocal != null)
                {
                    writer.EmitInstructionLocalVariable(byReference ? OpCodeNumber.Ldloca : OpCodeNumber.Ldloc, this.instanceCopyLocal);
                    if (!byReference)
                    {
                        writer.EmitInstructionType(OpCodeNumber.Box, this.parent.instanceValueType);
                    }
                    return;
                }

                bool isValueType = this.parent.IsValueType;
                if (isValueType && byReference)
                {
                    this.instanceCopyLocal = writer.MethodBody.RootInstructionBlock.DefineLocalVariable(
                        this.parent.instanceValueType,
                        DebuggerSpecialNames.GetVariableSpecialName(writer.MethodBody.Domain, "instancePointer", DebuggerSpecialVariableKind.ShortLived));
                    writer.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, this.instanceCopyLocal);
                    // Dup keeps a copy of the local's address on the stack, because cpobj consumes
                    // one as its destination.
                    writer.EmitInstruction(OpCodeNumber.Dup);
                }

                writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                writer.EmitInstructionField(OpCodeNumber.Ldfld, this.parent.instanceField);

                if (byReference)
                {
                    if (isValueType)
                    {
                        writer.EmitInstructionType(OpCodeNumber.Unbox, this.parent.instanceValueType);
                        writer.EmitInstructionType(OpCodeNumber.Cpobj, this.parent.instanceValueType);
                        return;
                    }

                    writer.EmitInstructionType(OpCodeNumber.Castclass, this.parent.instanceType);
                }
            }

            /// <summary>
            /// Only value-type instances need writing back, because loads by reference work on a
            /// local copy. Static methods and reference types emit nothing. The value is boxed when
            /// it is not given by reference, then stored into the instance field through `this`.
            /// </summary>
            public override void EmitStoreInstance(bool byReference, InstructionWriter writer, Action<InstructionWriter> loadValue)
            {
                if (this.parent.MethodMappingInformation.IsStatic || !this.parent.IsValueType)
                {
                    return;
                }

                writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                loadValue(writer);
                if (!byReference)
                {
                    writer.EmitInstructionType(OpCodeNumber.Box, this.parent.instanceValueType);
                }
                writer.EmitInstructionField(OpCodeNumber.Stfld, this.parent.instanceField);
            }

            /// <summary>
            /// All argument access is delegated to this writer's own ArgumentsWriter, which reaches
            /// arguments through the Arguments object in the state machine field.
            /// </summary>
            public override void EmitLoadArgument(int index, InstructionWriter writer)
            {
                this.argumentsWriter.EmitLoadArgument(index, writer);
            }

            public override void EmitLoadArgumentAddress(int index, InstructionWriter writer)
            {
                this.argumentsWriter.EmitLoadArgumentAddress(index, writer);
            }

            public override void EmitStoreByRefArgument(int index, Action<InstructionWriter> loadValue, InstructionWriter writer)
            {
                this.argumentsWriter.EmitStoreArgument(index, writer, loadValue);
            }

            public override MethodMappingWriter Clone()
            {
                MoveNextMethodMappingWriter clone = (MoveNextMethodMappingWriter) base.Clone();
                // Gives the clone its own ArgumentsWriter, so the clone and the original do not
                // share argument-writing state.
                clone.argumentsWriter = this.argumentsWriter.Clone();
                return clone;
            }
        }
    }
}
