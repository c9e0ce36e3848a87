namespace PostSharp.Patterns.Diagnostics.Custom
{
    public interface ILogActivityOptions
    {
        /// <summary>
        /// Gets the log level (<see cref="LogLevel"/>) to be used for the activity.
        /// </summary>
        LogLevel ActivityLevel { get; }

        /// <summary>
        /// Gets the log level (<see cref="LogLevel"/>) to be used for failing activities.
        /// </summary>
        LogLevel FailureLevel { get; }

        /// <summary>
        /// Gets the log level (<see cref="LogLevel"/>) to be used for exceptional activities.
        /// </summary>
        LogLevel ExceptionLevel { get; }
    }
}
