#if ROSLYN

using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Iterator;

/// <summary>
/// Represents the mapping of advice arguments for the <c>CreateCopy</c> method.
/// </summary>
class CreateCopyMethodMapping(
    MethodMapping baseMethodMapping,
    TypeDefDeclaration stateMachineTypeDef,
    GenericMap directGenericMap,
    FieldDefDeclaration instanceField,
    FieldDefDeclaration argumentsField)
    : GeneratedMoveNextMethodMapping(baseMethodMapping, stateMachineTypeDef, directGenericMap, instanceField,
        argumentsField)
{
    public override ILocalStorage DefineLocalStorage(ITypeSignature type, InstructionBlock instructionBlock, string name = null,
        bool longLived = true)
        => base.DefineLocalStorage(type, instructionBlock, name, false);
}
#endif
