/*
 * Contract for invoking a handler delegate, for producing a per-method delegate that takes
 * instance, sender and event args, and for mapping that delegate back to its method.
 */
using System;
using System.Reflection;

namespace PostSharp.Patterns.Model
{
    abstract class WeakEventHandlerInvoker<TDelegate, TEventArgs>
    {
        public abstract void Invoke( TDelegate @delegate, object sender, TEventArgs eventArgs );
        public abstract Action<object, object, TEventArgs> GetInvocationDelegate( MethodInfo method );
        public abstract MethodInfo GetInvocationDelegateMethodInfo( Action<object, object, TEventArgs> invocationDelegate );
    }
}
