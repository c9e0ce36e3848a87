using System.Collections;
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Base of the advices that give an advisable collection, dictionary or set a threading model: every action on
    /// the collection acquires the access it needs from the advice's concurrency controller.
    /// </summary>
    internal abstract class ThreadAwareAdvice<T> : DynamicAdvice, ICollectionDynamicAdviceBase, IExecuteActionDynamicAdvice
    {
        protected ThreadAwareAdvice( IQueryInterface parent ) : base( parent )
        {
        }

        /// <summary>
        /// Gives the threading model to an item of the collection.
        /// </summary>
        protected abstract void Advise( T child );

        /// <summary>
        /// Gives the threading model to the items already in the collection.
        /// </summary>
        public override void Initialize( IQueryInterface parent, AdviceEnumerator<IDynamicAdvice> nextAdvice )
        {
            if ( parent is IDictionary dictionary )
            {
                foreach ( var value in dictionary.Values )
                {
                    if ( value is T child && value is IDynamicallyAdvisable )
                    {
                        this.Advise( child );
                    }
                }
            }
            else if ( parent is IEnumerable items )
            {
                foreach ( var item in items )
                {
                    if ( item is T child && item is IDynamicallyAdvisable )
                    {
                        this.Advise( child );
                    }
                }
            }
        }

        TResult IExecuteActionDynamicAdvice.Invoke<TResult, TAction>( ObjectAccessLevel objectAccessLevel,
                                                                     AdviceEnumerator<IExecuteActionDynamicAdvice> nextAdvice, ref TAction action )
        {
            var controller = ( (IThreadAware) this ).ConcurrencyController;
            var token = ConcurrentAccessToken.Null;
            controller.AcquireAccess( objectAccessLevel, ref token );
            try
            {
                return nextAdvice.Current.Invoke<TResult, TAction>( objectAccessLevel, nextAdvice.GetNext(), ref action );
            }
            finally
            {
                token.Dispose();
            }
        }

        public virtual bool IsReadOnly( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices )
            => nextAdvices.Current.IsReadOnly( nextAdvices.GetNext() );

        public virtual bool IsSynchronized( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices )
            => nextAdvices.Current.IsSynchronized( nextAdvices.GetNext() );

        public override TInterface QueryInterface<TInterface>()
        {
            if ( typeof(TInterface) == typeof(IThreadAware) || typeof(TInterface) == typeof(IConcurrencyController) )
            {
                return this as TInterface;
            }

            return null;
        }
    }
}
