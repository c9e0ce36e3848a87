#if ROSLYN

using PostSharp.Introspection;
using PostSharp.Sdk.AspectLoader;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;
using System;
using System.Reflection;
using Type = System.Type;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration;

class GeneratedMoveNextMethodMapping : MethodMapping
{
    protected readonly TypeDefDeclaration stateMachineTypeDef;

    public readonly IField instanceField;
    protected readonly GenericMap genericMap;
    protected readonly IMethodSignature methodSignature;

    public readonly ArgumentsWriter argumentsWriter;

    public readonly ITypeSignature instanceType;

    public readonly ITypeSignature valueType;

    public GeneratedMoveNextMethodMapping(
        MethodMapping baseMethodMapping,
        TypeDefDeclaration stateMachineTypeDef,
        GenericMap directGenericMap,
        FieldDefDeclaration instanceField,
        FieldDefDeclaration argumentsField)
        : base(baseMethodMapping.Task, baseMethodMapping.MethodMappingInformation)
    {
        this.stateMachineTypeDef = stateMachineTypeDef;
        this.genericMap = baseMethodMapping.GenericMap.Apply(directGenericMap);
        this.instanceField = GenericHelper.GetCanonicalGenericInstance(instanceField);
        this.methodSignature =
            directGenericMap.IsEmpty ? baseMethodMapping.MethodSignature : baseMethodMapping.MethodSignature.MapGenericArguments(directGenericMap);

        this.instanceType = baseMethodMapping.MethodMappingInformation.IsStatic
            ? null
            : (directGenericMap.IsEmpty ? baseMethodMapping.InstanceType : baseMethodMapping.InstanceType.MapGenericArguments(directGenericMap));

        this.valueType = !baseMethodMapping.MethodMappingInformation.IsStatic && baseMethodMapping.IsValueType
            ? (directGenericMap.IsEmpty ? baseMethodMapping.InstanceValueType : baseMethodMapping.InstanceValueType.MapGenericArguments(directGenericMap))
            : null;

        this.argumentsWriter = ResolveArgumentWriter(baseMethodMapping, argumentsField);
    }

    private ArgumentsWriter ResolveArgumentWriter(MethodMapping baseMethodMapping, FieldDefDeclaration argumentsField)
    {
        var argumentsFieldGenericInstance = GenericHelper.GetCanonicalGenericInstance(argumentsField);
        var writer = ArgumentsWriter.GetArgumentsWriter(
            baseMethodMapping,
            methodSignature);
        writer.SetLoadArgumentsAction(
            writer1 =>
            {
                writer1.EmitInstruction(OpCodeNumber.Ldarg_0);
                writer1.EmitInstructionField(OpCodeNumber.Ldfld, argumentsFieldGenericInstance);
            },
            baseMethodMapping.Module.Cache.GetType(typeof(Aspects.Arguments)));
        return writer;
    }

    public override GenericMap GenericMap => genericMap;

    public override IMethodSignature MethodSignature => methodSignature;

    public override ITypeSignature InstanceType => instanceType;

    public override bool IsValueType => valueType != null;

    public override ITypeSignature InstanceValueType => valueType;

    public override ILocalStorage DefineLocalStorage(ITypeSignature type, InstructionBlock instructionBlock, string? name = null, bool longLived = true)
    {
        if (longLived)
        {
            FieldDefDeclaration localLiveFieldDefinition = new()
            {
                Name =
                    stateMachineTypeDef.Fields.GetUniqueName(DebuggerSpecialNames.GetDeclarationSpecialName(name, null,
                        DebuggerSpecialDeclarationKind.Other)),
                Attributes = FieldAttributes.Private,
                FieldType = type
            };

            stateMachineTypeDef.Fields.Add(localLiveFieldDefinition);

            return new StateMachineLocalStorage(
                GenericHelper.GetCanonicalGenericInstance(localLiveFieldDefinition));
        }

        return base.DefineLocalStorage(type, instructionBlock, name, false);
    }

    public override MethodMappingWriter CreateWriter()
    {
        return new GeneratedMoveNextMethodMappingWriter(this);
    }
}

class GeneratedMoveNextMethodMappingWriter : MethodMappingWriter
{
    public GeneratedMoveNextMethodMappingWriter(GeneratedMoveNextMethodMapping parent) : base(parent)
    {
        this.parent = parent;
        this.argumentsWriter = parent.argumentsWriter.Clone();
    }

    private ArgumentsWriter argumentsWriter;
    private readonly GeneratedMoveNextMethodMapping parent;

    public override bool CanLoadArgumentAddress => argumentsWriter.CanLoadArgumentAddress;

    private LocalVariableSymbol? instanceLocal;

    public override void EmitLoadInstance(bool cast, InstructionWriter instructionWriter)
    {
        if (parent.MethodMappingInformation.IsStatic)
        {
            instructionWriter.EmitInstruction(OpCodeNumber.Ldnull);
        }
        else
        {
            if (instanceLocal != null)
            {
                instructionWriter.EmitInstructionLocalVariable(cast ? OpCodeNumber.Ldloca : OpCodeNumber.Ldloc, instanceLocal);
                if (!cast)
                    instructionWriter.EmitInstructionType(OpCodeNumber.Box, parent.valueType);
                return;

            }

            bool isValueType = this.parent.IsValueType;
            if (isValueType)
            {
                if (cast)
                {
                    instanceLocal = instructionWriter.MethodBody.RootInstructionBlock.DefineLocalVariable(parent.valueType, DebuggerSpecialNames.GetVariableSpecialName(instructionWriter.MethodBody.Domain, "instancePointer", DebuggerSpecialVariableKind.ShortLived));
                    instructionWriter.EmitInstructionLocalVariable(OpCodeNumber.Ldloca, instanceLocal);
                    instructionWriter.EmitInstruction(OpCodeNumber.Dup);
                }
            }
            instructionWriter.EmitInstruction(OpCodeNumber.Ldarg_0);
            instructionWriter.EmitInstructionField(OpCodeNumber.Ldfld, parent.instanceField);
            if (cast)
            {
                if (isValueType)
                {
                    instructionWriter.EmitInstructionType(OpCodeNumber.Unbox, parent.valueType);
                    instructionWriter.EmitInstructionType(OpCodeNumber.Cpobj, parent.valueType);
                }
                else
                {
                    instructionWriter.EmitInstructionType(OpCodeNumber.Castclass, parent.instanceType);
                }
            }
        }

    }
    public override void EmitStoreInstance(bool cast, InstructionWriter writer, Action<InstructionWriter> loadValueAction)
    {
        if (parent.MethodMappingInformation.IsStatic || !parent.IsValueType)
            return;

        writer.EmitInstruction(OpCodeNumber.Ldarg_0);
        loadValueAction(writer);
        if (!cast)
            writer.EmitInstructionType(OpCodeNumber.Box, parent.valueType);
        writer.EmitInstructionField(OpCodeNumber.Stfld, parent.instanceField);
    }

    public override void EmitLoadArgument(int index, InstructionWriter instructionWriter)
    {
        argumentsWriter.EmitLoadArgument(index, instructionWriter);
    }
    public override void EmitLoadArgumentAddress(int index, InstructionWriter instructionWriter)
    {
        argumentsWriter.EmitLoadArgumentAddress(index, instructionWriter);
    }

    public override void EmitStoreByRefArgument(int index, Action<InstructionWriter> getValueAction, InstructionWriter instructionWriter)
    {
        argumentsWriter.EmitStoreArgument(index, instructionWriter, getValueAction);
    }

    public override MethodMappingWriter Clone()
    {
        var other = (GeneratedMoveNextMethodMappingWriter)base.Clone();
        other.argumentsWriter = this.argumentsWriter.Clone();
        return other;
    }

    public override void EmitStoreContextItemIntoLocal(MethodMappingContextItem methodMappingContextItem, InstructionWriter instructionWriter,
        ref ILocalStorage local, out bool mayBeNull)
    {
        throw new NotSupportedException();
    }
}
#endif
