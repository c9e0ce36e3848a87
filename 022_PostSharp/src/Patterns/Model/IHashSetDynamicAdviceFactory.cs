/*
 * Creates a dynamic advice for an advisable hash set, configured by a typed payload.
 */
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    internal interface IHashSetDynamicAdviceFactory<in TPayload>
    {
        IDynamicAdvice Create( IDynamicallyAdvisableHashSet set, TPayload payload );
    }
}
