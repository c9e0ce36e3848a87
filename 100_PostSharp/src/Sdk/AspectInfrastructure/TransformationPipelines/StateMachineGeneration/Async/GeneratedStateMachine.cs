/*
 * Holds what async state machine generation produces: the state machine description, its
 * constructor, and the generic map from MoveNext back to the kickoff method.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Async
{
    internal class GeneratedStateMachine
    {
        public IStateMachineInfo StateMachineInfo { get; set; }

        public MethodDefDeclaration StateMachineConstructor { get; set; }
        
        public GenericMap MoveNextToKickoffGenericMap { get; set; }
    }
}
