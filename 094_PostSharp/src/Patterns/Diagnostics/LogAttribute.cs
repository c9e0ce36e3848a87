using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;

#pragma warning disable 1591

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Custom attribute that, when applied on a method, indicates that all executions of that method must be logged.
    /// </summary>
    /// <remarks>
    /// <para>This attribute has an effect only if it is applied on a method (including constructors) 
    /// that is not abstract.
    /// </para>
    /// </remarks>
    public class LogAttribute : LogAttributeBase
    {
        /// <summary>
        /// Initializes the <see cref="LogAttribute"/> using the default logging profile.
        /// </summary>
        public LogAttribute() : base()
        {
        }

        /// <summary>
        /// Initializes the <see cref="LogAttribute"/> using a specified logging profile.
        /// </summary>
        /// <param name="profileName">The name of the logging profile.</param>
        public LogAttribute(string profileName) : base()
        {
            this.ProfileName = profileName;
        }

    }
}
