/*
 * Queries shared by the collection, dictionary and hash-set advices; each one takes an
 * AdviceEnumerator, so later advices can supply the answer.
 */
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    internal interface ICollectionDynamicAdviceBase : IDynamicAdvice, IDynamicInterfaceImplementation
    {
        bool IsReadOnly( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices );

        bool IsSynchronized( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices );
    }
}
