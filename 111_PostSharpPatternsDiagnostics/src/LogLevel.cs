namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Level of logging, typically indicating the severity of the message.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// No logging.
        /// </summary>
        None,

        /// <summary>
        /// Logging level at which all events are recorded.
        /// </summary>
        Trace,

        /// <summary>
        /// Events that are not exceptional but useful when trying to understand or debug the application.
        /// </summary>
        Debug,

        /// <summary>
        /// Highlighted information of special interest.
        /// </summary>
        Info,
        
        /// <summary>
        /// Events that triggered automatic recovery procedures or might indicate a problem but did not cause the application to terminate.
        /// </summary>
        Warning,

        /// <summary>
        /// Events that were not caught by the application and therefore cause it to terminate.
        /// </summary>
        Error,

        /// <summary>
        /// Events causing the application and maybe the machine to crash.
        /// </summary>
        Critical
    }
}
