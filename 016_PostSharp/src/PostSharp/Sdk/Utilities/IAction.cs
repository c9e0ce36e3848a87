namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Represents an action to be performed.
    /// </summary>
    internal interface IAction
    {
        /// <summary>
        /// Perform the action.
        /// </summary>
        void Execute();
    }
#pragma warning restore
}
