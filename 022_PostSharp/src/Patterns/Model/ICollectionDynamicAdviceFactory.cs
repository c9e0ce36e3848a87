/*
 * Builds a dynamic advice for a given advisable collection from a payload of the caller's type.
 */
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    internal interface ICollectionDynamicAdviceFactory<in TPayload>
    {
        IDynamicAdvice Create( IDynamicallyAdvisableCollection collection, TPayload payload );
    }
}
