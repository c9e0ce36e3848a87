/*
 * Carries the members created by IteratorStateMachineGenerator.CreateEnumerableStateMachine. The
 * kickoff transformation builds its mappings, the call-site code, the CreateCopy override and the
 * redirection into MoveNext from this one object.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Iterator
{
    class GeneratedIteratorStateMachine
    {
        public TypeDefDeclaration Type { get; }
        public FieldDefDeclaration InstanceField { get; }
        public FieldDefDeclaration ArgumentsField { get; }
        public MethodDefDeclaration Constructor { get; }
        /// <summary>
        /// Map with a single type argument: the element type expressed in the state machine's own
        /// generic parameters.
        /// </summary>
        public GenericMap ElementMapWithinStateMachine { get; }
        public CreatedEmptyMethod MoveNext { get; }

        public GeneratedIteratorStateMachine(TypeDefDeclaration type, CreatedEmptyMethod moveNext, MethodDefDeclaration constructorMethod, FieldDefDeclaration instanceField, FieldDefDeclaration argumentsField, GenericMap elementMapWithinStateMachine)
        {
            Type = type;
            MoveNext = moveNext;
            Constructor = constructorMethod;
            InstanceField = instanceField;
            ArgumentsField = argumentsField;
            ElementMapWithinStateMachine = elementMapWithinStateMachine;
        }
    }
}
