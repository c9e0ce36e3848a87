namespace PostSharp.VisualStudio.Debugging.Common.Messaging
{
    /// <summary>
    /// Codes of the custom messages between the IDE's and the debugged process's components of the extension.
    /// </summary>
    public enum CustomMessageCode
    {
        /// <summary>
        /// The IDE sends the stepper options (<see cref="StepperOptions"/>, <c>Parameter1</c>).
        /// </summary>
        StepperOptionsChanged,

        /// <summary>
        /// The server reports an exception it caught (a serialized <c>ExceptionNotification</c>).
        /// </summary>
        ExceptionNotification
    }
}
