#pragma warning disable 1591
namespace PostSharp.Patterns.Threading
{
    using System;
    using System.Collections.Concurrent;
    using System.Reflection;
    using System.Threading;
    using System.Threading.Tasks;
    using PostSharp.Aspects;

    /// <summary>
    /// Represent a method to be invoked in the context of a specified <see cref="SynchronizationContext"/>, and
    /// its parameters.
    /// </summary>
    internal sealed class AsyncWorkItem
    {
        public static readonly Func<object, Task<object>> FuncOfObjectAndTaskOfObject = InvokeAsync;

        private readonly IAsyncMethodBinding binding;
        private readonly Arguments arguments;
        private object instance;
        private readonly ThreadingUnhandledExceptionSource source;
        private readonly MethodInfo method;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncWorkItem"/> class.
        /// </summary>
        /// <param name="methodBinding">Method to be invoked.</param>
        /// <param name="instance">Instance on which the method is to be invoked.</param>
        /// <param name="arguments">Arguments that must be passed to the method.</param>
        /// <param name="source">Source of the exception if any.</param>
        /// <param name="method">The <see cref="MethodInfo"/> of the method being invoked.</param>
        /// <param name="clone">Whether to clone arguments or not.</param>
        public AsyncWorkItem( IAsyncMethodBinding methodBinding, object instance, Arguments arguments,
                              ThreadingUnhandledExceptionSource source, MethodInfo method, bool clone = false )
        {
            this.instance = instance;
            this.source = source;
            this.method = method;
            this.binding = methodBinding;
            this.arguments = clone ? arguments.Clone() : arguments;
        }

        private void OnException( Exception e, ref bool handled, ref object returnValue )
        {
            handled = ThreadingServices.RaiseUnhandledException( this.instance, this.source, this.method, true, e,
                                                                 out returnValue );
        }

        static async Task<object> InvokeAsync( object state )
        {
            var workItem = (AsyncWorkItem) state;

            try
            {
                var task = workItem.binding.InvokeAsync( ref workItem.instance, workItem.arguments );

                return await task;
            }
            catch (Exception e)
            {
                bool handled = false;
                object returnValue = null;
                workItem.OnException( e, ref handled, ref returnValue );

                if ( !handled )
                {
                    throw;
                }

                return returnValue;
            }
        }
    }
}
