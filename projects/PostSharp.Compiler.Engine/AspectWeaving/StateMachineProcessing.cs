using PostSharp.Sdk.Extensibility.Compilers;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Works on a state machine (async method, iterator) before the transformations of its <c>MoveNext</c> method are
    /// woven (the method-body pipeline collects it among the transformations).
    /// </summary>
    public interface IStateMachinePreprocessor
    {
        void Implement( StateMachineInfo stateMachineInfo );
    }

    /// <summary>
    /// Works on a state machine once its <c>MoveNext</c> method is fully woven.
    /// </summary>
    public interface IStateMachinePostprocessor
    {
        void Implement( StateMachineInfo stateMachineInfo );
    }

    /// <summary>
    /// What a transformation of a state machine requires of the generated code (the options of
    /// <see cref="MethodBodyTransformationOptions"/> it adds).
    /// </summary>
    public interface IStateMachineTransformationInstance
    {
        bool RequiresAwaitedMethod { get; }

        bool RequiresAwaitedTask { get; }

        bool RequiresCustomAwaiter { get; }

        bool RequiresAsyncCallId { get; }
    }
}
