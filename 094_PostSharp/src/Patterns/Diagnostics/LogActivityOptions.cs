namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>Provides options for a logged activity.</summary>
    public struct LogActivityOptions
    {
        /// <summary>
        /// Gets the default <see cref="LogActivityOptions"/>. 
        /// </summary>
        public static LogActivityOptions Default { get { return default; } }

        /// <summary>
        /// Gets or sets the <see cref="LogActivityKind"/> of the activity.
        /// </summary>
        public LogActivityKind Kind { get; set; }

        /// <summary>
        /// Gets a value indicating if the method is asynchronous. This property cannot be set publicly.
        /// </summary>
        public bool IsAsync { get; internal set; }
    }
}
