using PostSharp.Aspects;
using PostSharp.Extensibility;

#pragma warning disable 1591

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Custom attribute that, when applied on a method, indicates that all exceptions escaping that method must be logged.
    /// </summary>
    /// <remarks>
    /// <para>This attribute uses the <c>Exceptions</c> logging profile.</para>
    /// </remarks>
    public class LogExceptionAttribute : LogAttributeBase
    {
        /// <summary>
        /// Initializes the <see cref="LogExceptionAttribute"/> using the exception logging profile.
        /// </summary>
        public LogExceptionAttribute() : base()
        {
            this.ProfileName = "Exceptions";
        }
    }
}
