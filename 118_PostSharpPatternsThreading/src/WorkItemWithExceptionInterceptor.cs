namespace PostSharp.Patterns.Threading
{
    using System;
    using System.Reflection;
    using PostSharp.Aspects;

    /// <summary>
    /// A work item with exception forwarding.
    /// </summary>
    internal class WorkItemWithExceptionInterceptor : WorkItem
    {
        /// <summary>
        /// Gets the exception.
        /// </summary>
        public Exception Exception { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the interceptor has thrown an exception.
        /// </summary>
        public bool HasError { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="WorkItemWithExceptionInterceptor"/> class.
        /// </summary>
        /// <param name="methodBinding">Method to be invoked.</param>
        /// <param name="instance">Instance on which the method is to be invoked.</param>
        /// <param name="arguments">Arguments that must be passed to the method.</param>
        /// <param name="method">The <see cref="MethodInfo"/> of the method being invoked.</param>
        /// <param name="clone">Whether to clone arguments or not.</param>
        public WorkItemWithExceptionInterceptor( IMethodBinding methodBinding, object instance, Arguments arguments, MethodInfo method, bool clone = false )
            : base( methodBinding, instance, arguments, ThreadingUnhandledExceptionSource.None, method, clone )
        {
        }

        /// <summary>
        /// Called when an exception is thrown. Saves the exception in the <see cref="Exception"/> property.
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <param name="handled"><c>true</c> if the exception is handled.</param>
        protected override void OnException( Exception e, ref bool handled )
        {
            this.HasError = true;
            this.Exception = e;
            handled = true;
        }
    }
}
