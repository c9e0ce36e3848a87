/*
 * Creates a dynamic advice for an advisable dictionary from a typed payload.
 */
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Collections.Advices
{
    internal interface IDictionaryDynamicAdviceFactory<in TPayload>
    {
        IDynamicAdvice Create( IDynamicallyAdvisableDictionary dictionary, TPayload payload );
    }
}
