#region Usings

using System.Linq;
#endregion

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Interface implemented by <see cref="LoggingContext"/> that expose <see cref="PushContext"/>
    /// and <see cref="PopContext"/>. This interface is implemented on all platforms.
    /// </summary>
    internal interface ILocalLoggingContext
    {
        /// <summary>
        /// Gets the current logging context. The implementation is thread-bound.
        /// </summary>
        LoggingContext CurrentContext { get; }

        /// <summary>
        /// Pushes a given <see cref="LoggingContext"/> on the local stack.
        /// </summary>
        /// <param name="context">The <see cref="LoggingContext"/> to be pushed.</param>
        LocalLoggingContextCookie PushContext(LoggingContext context);

        /// <summary>
        /// Pops a <see cref="LoggingContext"/> from the local stack.
        /// </summary>
        void PopContext(ref LocalLoggingContextCookie cookie);
    }
}
