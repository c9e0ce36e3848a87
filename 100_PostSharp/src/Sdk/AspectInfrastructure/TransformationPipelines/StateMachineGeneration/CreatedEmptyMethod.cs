#if ROSLYN
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration;
internal class CreatedEmptyMethod
{
    public MethodDefDeclaration MethodDeclaration { get; }

    public InstructionBlock PrincipalBlock { get; }

    public LocalVariableSymbol ReturnVariable { get; }

    public InstructionSequence ReturnSequence { get; }

    public CreatedEmptyMethod(
        MethodDefDeclaration methodDeclaration,
        InstructionBlock principalBlock,
        LocalVariableSymbol returnVariable,
        InstructionSequence returnSequence)
    {
        MethodDeclaration = methodDeclaration;
        PrincipalBlock = principalBlock;
        ReturnVariable = returnVariable;
        ReturnSequence = returnSequence;
    }
}
#endif
