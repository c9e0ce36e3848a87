/*
 * Dynamic advice on an advisable collection that disposes its items and can reject later
 * operations. Dispose walks the collection once, disposing each item that exposes IDisposable, and
 * then sets IsDisposed. The Invoke implementation checks that flag before passing the action to
 * the next advice in the chain, and throws ObjectDisposedException only when the factory payload
 * enabled it.
 */
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using System;
using System.Collections;
using PostSharp.Patterns.DynamicAdvising.Internals;

namespace PostSharp.Patterns.Model
{
    internal class DisposableCollectionAdvice<T> : CollectionDynamicAdvice<T>, IDisposable, IExecuteActionDynamicAdvice
    {
        readonly ICollection collection;
        readonly bool throwObjectDisposedException;

        public DisposableCollectionAdvice( ICollection o, bool throwObjectDisposedException ) : base( (IQueryInterface) o )
        {
            this.collection = o;
            this.throwObjectDisposedException = throwObjectDisposedException;
        }

        TResult IExecuteActionDynamicAdvice.Invoke<TResult, TAction>( ObjectAccessLevel objectAccessLevel, AdviceEnumerator<IExecuteActionDynamicAdvice> nextAdvice, ref TAction action )
        {
            // The check runs before delegating, so once the advice is disposed with throwing
            // enabled, no later advice in the chain receives the action.
            this.CheckNotDisposed();

            return nextAdvice.Current.Invoke<TResult, TAction>( objectAccessLevel, nextAdvice.GetNext(), ref action );
        }

        private void CheckNotDisposed()
        {
            if ( this.throwObjectDisposedException && this.IsDisposed )
                throw new ObjectDisposedException( this.AdvisedObject.ToString() );
        }

        /// <summary>
        /// Only IDisposable resolves to this advice; any other interface request yields the default
        /// value, null for reference types.
        /// </summary>
        public override InterfaceType QueryInterface<InterfaceType>()
        {
            if ( typeof(InterfaceType) == typeof(IDisposable) )
            {
                return (InterfaceType) (object) this;
            }
            else
            {
                return default;
            }
        }

        public override int Order => 20;

        void IDisposable.Dispose()
        {
            // This guard makes repeated Dispose calls no-ops, so items are disposed only on the
            // first call.
            if ( !this.IsDisposed )
            {
                foreach ( var item in this.collection )
                {
                    var disposable = item.QueryInterface<IDisposable>( false );
                    disposable?.Dispose();
                }

                this.IsDisposed = true;
            }
        }

        public bool IsDisposed { get; private set; }

        internal class Factory : ICollectionDynamicAdviceFactory<bool>
        {
            public IDynamicAdvice Create( IDynamicallyAdvisableCollection collection, bool payload )
            {
                return new DisposableCollectionAdvice<T>( collection, payload );
            }
        }
    }
}
