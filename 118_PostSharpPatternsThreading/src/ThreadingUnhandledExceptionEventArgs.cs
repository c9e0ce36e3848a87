namespace PostSharp.Patterns.Threading
{
    using System;
    using System.Reflection;

    /// <summary>
    /// The event arguments of the <see cref="ThreadingUnhandledException"/> event.
    /// </summary>
    public class ThreadingUnhandledExceptionEventArgs : EventArgs
    {
        internal ThreadingUnhandledExceptionEventArgs(Exception exception, ThreadingUnhandledExceptionSource source, MethodInfo method = null, bool isTask = false)
        {
            this.Exception = exception;
            this.Source = source;
            this.IsTaskMethod = isTask;
            this.Method = method;
        }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Gets a value indicating the source of the exception.
        /// </summary>
        public ThreadingUnhandledExceptionSource Source { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the exception has been handled. When false, the exception is given to the
        /// default exception processing (usually, <see cref="AppDomain.UnhandledException"/>).
        /// </summary>
        public bool IsHandled { get; set; }
        
        /// <summary>
        /// Gets a value indicating when the method is asynchronous.
        /// </summary>
        public bool IsTaskMethod { get; }
        
        /// <summary>
        /// Gets the <see cref="MethodInfo"/> of the method that has thrown the exception.
        /// </summary>
        public MethodInfo Method { get; }

        /// <summary>
        /// Gets or sets the value to be returned in lieu of the method return value. Only applies to methods
        /// that do not return a task.
        /// </summary>
        public object ReturnValue{ get; set; }
    }
}
