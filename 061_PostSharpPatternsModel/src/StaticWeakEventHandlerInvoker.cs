/*
 * Invokes weak-event handlers through delegates compiled from expression trees. One compiled
 * delegate calls any TDelegate's Invoke with sender and event args. For each target method,
 * another compiled delegate calls that method directly, casting the supplied instance to the
 * declaring type for instance methods. These per-method delegates are cached, and a reverse map
 * from delegate to MethodInfo lets the method behind a delegate be recovered later.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using System.Collections.Concurrent;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Handler invoker for <see cref="WeakEventHandler{TDelegate,TEventArgs}"/>
    /// that unwraps the <see cref="WeakReference"/> and then invokes a static method.
    /// We use this invoker when the source object has virtual events, in which case
    /// we cannot dynamically generate a type derived from the declared type of the
    /// source object.
    /// </summary>
    sealed class StaticWeakEventHandlerInvoker<TDelegate, TEventArgs> : WeakEventHandlerInvoker<TDelegate, TEventArgs>
        where TEventArgs : EventArgs
    {
        /// <summary>
        /// Built once per invoker in the constructor, so each event calls handler.Invoke(sender,
        /// eventArgs) without reflection.
        /// </summary>
        private readonly Action<TDelegate, object, TEventArgs> directInvocationDelegate;
        private readonly ConcurrentDictionary<MethodInfo, Action<object, object, TEventArgs>> invocationDelegates;
        private readonly ConcurrentDictionary<Action<object, object, TEventArgs>, MethodInfo> methodInfos;

        public StaticWeakEventHandlerInvoker()
        {
            this.directInvocationDelegate = CreateDirectDelegate();
            this.invocationDelegates = new ConcurrentDictionary<MethodInfo, Action<object, object, TEventArgs>>();
            this.methodInfos = new ConcurrentDictionary<Action<object, object, TEventArgs>, MethodInfo>();
        }

        private static Action<TDelegate, object, TEventArgs> CreateDirectDelegate()
        {
            var delegateParameter = Expression.Parameter( typeof(TDelegate), "handler" );
            var senderParameter = Expression.Parameter( typeof(object), "sender" );
            var eventArgsParameter = Expression.Parameter( typeof( TEventArgs ), "eventArgs" );
            // TDelegate's Invoke must accept an object sender and a TEventArgs argument; otherwise
            // building the call expression throws.
            var invokeMethod = typeof(TDelegate).GetMethod("Invoke");

            var lambda = Expression.Lambda<Action<TDelegate, object, TEventArgs>>(
                Expression.Block( Expression.Call(delegateParameter, invokeMethod, senderParameter, eventArgsParameter)),
                delegateParameter, senderParameter, eventArgsParameter );

            return lambda.Compile();
        }

        private static Action<object, object, TEventArgs> CreateInvocationDelegate( MethodInfo method )
        {
            var instanceParameter = Expression.Parameter( typeof(object), "instance" );
            var senderParameter = Expression.Parameter( typeof(object), "sender" );
            var eventArgsParameter = Expression.Parameter( typeof(TEventArgs), "eventArgs" );

            // For a static method the instance parameter is ignored, so callers may pass null.
            var lambda = Expression.Lambda<Action<object, object, TEventArgs>>(
                Expression.Block(
                    method.IsStatic 
                        ? Expression.Call( method, senderParameter, eventArgsParameter )
                        : Expression.Call( Expression.Convert( instanceParameter, method.DeclaringType ), method, senderParameter, eventArgsParameter ) ),
                instanceParameter, senderParameter, eventArgsParameter );

            return lambda.Compile();
        }

        public override void Invoke( TDelegate @delegate, object sender, TEventArgs eventArgs )
        {
            this.directInvocationDelegate( @delegate, sender, eventArgs );
        }

        public override Action<object, object, TEventArgs> GetInvocationDelegate( MethodInfo method )
        {
            // The reverse entry is written inside the factory, so every delegate this cache hands
            // out can be mapped back to its method.
            return this.invocationDelegates.GetOrAdd( method, m =>
            {
                var invocationDelegate = CreateInvocationDelegate( m );
                this.methodInfos[invocationDelegate] = m;
                return invocationDelegate;
            } );
        }

        public override MethodInfo GetInvocationDelegateMethodInfo( Action<object, object, TEventArgs> invocationDelegate )
        {
            // GetOrAdd with a throwing factory acts as a lookup: a delegate not produced by
            // GetInvocationDelegate raises InvalidOperationException and nothing is added.
            return this.methodInfos.GetOrAdd( invocationDelegate, _ => throw new InvalidOperationException( "The delegate is not known." ) );
        }
    }
}
