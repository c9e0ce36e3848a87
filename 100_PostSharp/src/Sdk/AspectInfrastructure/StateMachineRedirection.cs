namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// State machine implementation specific redirection objects.
    /// </summary>
    internal class StateMachineRedirection
    {
        /// <summary>
        /// Initializes a new <see cref="StateMachineRedirection"/>
        /// </summary>
        /// <param name="context">State machine transformation context</param>
        public StateMachineRedirection(StateMachineTransformationContext context)
        {
            this.TransformationContext = context;
        }

        /// <summary>
        /// Initializes a new <see cref="StateMachineRedirection"/>
        /// </summary>
        /// <param name="moveToNextAwaitOnCompletedBranch">moveToNextAwaitOnCompletedBranch flag</param>
        public StateMachineRedirection(bool moveToNextAwaitOnCompletedBranch)
        {
            this.MoveToNextAwaitOnCompletedBranch = moveToNextAwaitOnCompletedBranch;
        }

        /// <summary>
        /// Sets and gets a new <see cref="StateMachineTransformationContext"/> being
        /// an instance of the state machine transformation context that should
        /// replace the one from MethodBodyTransformationContext.
        /// 
        /// When not set the child context modifications will be merged.
        /// </summary>
        public StateMachineTransformationContext TransformationContext { get; set; }

        /// <summary>
        /// Sets and gets <c>MoveToNextAwaitOnCompletedBranch</c> flag
        /// 
        /// This flag instructs code that generates dispatch mechanisms (await completed act,
        /// state machine state pop or any other).
        /// 
        /// When not set the original behavior should be assumed (for Async methods it is
        /// await completed act where the actual continution is not recorded as yet)
        /// </summary>
        public bool MoveToNextAwaitOnCompletedBranch { get; set; }
    }
}
