using System;
using System.Reflection;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Global settings and events of the threading library.
    /// </summary>
    public static class ThreadingServices
    {
        /// <summary>
        /// Gets or sets a value indicating whether the runtime verification of threading models throws exceptions
        /// when it finds an access that the model does not allow. The default is <c>true</c>.
        /// </summary>
        public static bool AllowExceptions { get; set; } = true;

        /// <summary>
        /// Event raised when a method running in another context than its caller (for instance a method dispatched to
        /// an actor or a background thread) throws an exception that nobody can catch.
        /// </summary>
        public static event EventHandler<ThreadingUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>
        /// Raises <see cref="UnhandledException"/>; returns <c>true</c> when a handler has handled the exception.
        /// </summary>
        internal static bool RaiseUnhandledException( object instance, ThreadingUnhandledExceptionSource source, MethodInfo method,
                                                      bool isTask, Exception exception, out object returnValue )
        {
            returnValue = null;

            var handler = UnhandledException;
            if ( handler == null )
            {
                return false;
            }

            var args = new ThreadingUnhandledExceptionEventArgs( exception, source, method, isTask );
            handler( instance, args );
            returnValue = args.ReturnValue;
            return args.IsHandled;
        }
    }

    /// <summary>
    /// Where an exception reported by <see cref="ThreadingServices.UnhandledException"/> comes from.
    /// </summary>
    public enum ThreadingUnhandledExceptionSource
    {
        /// <summary>
        /// Unknown.
        /// </summary>
        None,

        /// <summary>
        /// A method that was dispatched to another context (an actor, a dispatcher) and run there.
        /// </summary>
        Dispatch
    }
}
