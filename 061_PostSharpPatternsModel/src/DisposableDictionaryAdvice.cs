/*
 * Dynamic advice on an advisable dictionary that disposes its values and can refuse later actions.
 * Instances are created only through the nested Factory, which passes the dictionary and the throw
 * flag to the private constructor. Dispose disposes each value that exposes IDisposable, leaves
 * keys untouched, and sets IsDisposed. Invoke consults that flag before forwarding the action to
 * the next advice.
 */
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using System;
using System.Collections;
using PostSharp.Patterns.DynamicAdvising.Internals;

namespace PostSharp.Patterns.Model
{
    internal class DisposableDictionaryAdvice<TKey, TValue> : DictionaryDynamicAdvice<TKey, TValue>, IDisposable, IExecuteActionDynamicAdvice
    {
        readonly IDictionary dictionary;
        readonly bool throwObjectDisposedException;

        private DisposableDictionaryAdvice( IDictionary o, bool throwObjectDisposedException ) : base( (IQueryInterface) o )
        {
            this.dictionary = o;
            this.throwObjectDisposedException = throwObjectDisposedException;
        }

        TResult IExecuteActionDynamicAdvice.Invoke<TResult, TAction>( ObjectAccessLevel objectAccessLevel, AdviceEnumerator<IExecuteActionDynamicAdvice> nextAdvice, ref TAction action )
        {
            this.CheckNotDisposed(); 
            // Forwarding to nextAdvice.Current with GetNext() continues the chain; without it, the
            // action would stop here and never reach later advices.
            return nextAdvice.Current.Invoke<TResult, TAction>( objectAccessLevel, nextAdvice.GetNext(), ref action );
        }
        
        private void CheckNotDisposed()
        {
            if ( this.throwObjectDisposedException && this.IsDisposed )
                throw new ObjectDisposedException( this.AdvisedObject.ToString() );
        }

        /// <summary>
        /// Here T is this method's own type parameter and is unrelated to TKey and TValue; only a
        /// request for IDisposable returns this advice.
        /// </summary>
        public override T QueryInterface<T>()
        {
            if ( typeof(T) == typeof(IDisposable) )
            {
                return (T) (object) this;
            }
            else
            {
                return default;
            }
        }

        public override int Order => 20;

        void IDisposable.Dispose()
        {
            if ( !this.IsDisposed )
            {
                // Only the values are visited. A value without IDisposable yields null from the
                // lookup and is skipped by the null-conditional call.
                foreach ( var item in this.dictionary.Values )
                {
                    var disposable = item.QueryInterface<IDisposable>( false );
                    disposable?.Dispose();
                }

                this.IsDisposed = true;
            }
        }

        public bool IsDisposed { get; private set; }

        internal class Factory : IDictionaryDynamicAdviceFactory<bool>
        {
            public IDynamicAdvice Create( IDynamicallyAdvisableDictionary collection, bool throwObjectDisposedException )
            {
                return new DisposableDictionaryAdvice<TKey, TValue>( collection, throwObjectDisposedException );
            }
        }
    }
}
