namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Aspect that logs exceptions.
    /// </summary>
    public class LogExceptionAttribute : LogAttributeBase
    {
        /// <summary>
        /// Initializes a new <see cref="LogExceptionAttribute"/>.
        /// </summary>
        public LogExceptionAttribute()
        {
            this.ProfileName = "Exceptions";
        }
    }
}
