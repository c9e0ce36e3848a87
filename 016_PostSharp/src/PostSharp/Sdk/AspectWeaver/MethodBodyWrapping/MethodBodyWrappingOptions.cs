namespace PostSharp.Sdk.AspectWeaver.MethodBodyWrapping
{
    /// <summary>
    /// Options of the method body wrapping transformation.
    /// </summary>
    public sealed class MethodBodyWrappingOptions
    {
        bool applyToStateMachine;

        /// <summary>
        /// When the target method is the MoveNext method of a state machine, indicates that advices should be
        /// applied to the corresponding member of the iterator (e.g. the method that returns an
        /// enumerable). Has no effect for methods that do not directly return a state machine.
        /// </summary>
        public bool ApplyToStateMachine
        {
            get { return this.applyToStateMachine; }
            set { this.applyToStateMachine = value; }
        }
    }
}
