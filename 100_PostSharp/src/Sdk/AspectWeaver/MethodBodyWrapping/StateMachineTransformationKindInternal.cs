using System;

namespace PostSharp.Sdk.AspectWeaver.MethodBodyWrapping
{
    /// <summary>
    /// Defines the kind of transformation that need to occur to the state machine.
    /// </summary>
    [Obsolete("This enumeration will be removed in the next major version.")]
    public enum StateMachineTransformationKind
    {
        /// <summary>
        /// No transformation should occur, neither for the method itself, nor for the state machine.
        /// </summary>
        None,

        /// <summary>
        /// No transformation should occur to the method itself (replacement of the body, new locals), but
        /// exception handlers should be added for existing catch frames in moveNext or block statements in iterators.
        /// </summary>
        ModifyStateMachine,

        /// <summary>
        /// An async state machine should be created and the method body made an aspect instance object resume.
        /// </summary>
        CreateAsyncStateMachine,

        /// <summary>
        /// An iterator state machine should be created and the method body made an aspect instance object resume.
        /// </summary>
        CreateIteratorStateMachine
    }
}

namespace PostSharp.Sdk.AspectWeaver
{
    internal enum StateMachineTransformationKindInternal
    {
        DoNotTransform,
        NonSemanticTransformation,
        ModifyExistingStateMachine,
        CreateNewAsyncStateMachine,
        CreateNewIteratorStateMachine,
    }
}
