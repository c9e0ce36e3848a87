/*
 * An advice notified of child attach, child detach and parent changes; each call receives the
 * remaining advices, so it can forward the event along the chain.
 */
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Model
{
    public interface IAggregatableDependentAdvice<T> : IDynamicAdvice
    {
        void OnChildAttached( T child, AdviceEnumerator<IAggregatableDependentAdvice<T>> nextAdvices );
        void OnChildDetached( T child, AdviceEnumerator<IAggregatableDependentAdvice<T>> nextAdvices );
        void OnParentChanged( AdviceEnumerator<IAggregatableDependentAdvice<T>> nextAdvices );
    }
}
