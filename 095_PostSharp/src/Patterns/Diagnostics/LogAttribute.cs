namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Aspect that automatically injects logging statements at the beginning and at the end of a method.
    /// </summary>
    /// <seealso cref="LogAttributeBase"/>
    public class LogAttribute : LogAttributeBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogAttribute"/> class.
        /// </summary>
        public LogAttribute()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LogAttribute"/> class.
        /// </summary>
        /// <param name="profileName">
        /// The name of a logging profile configuration file to use.
        /// </param>
        public LogAttribute(string profileName)
        {
            this.ProfileName = profileName;
        }
    }
}
