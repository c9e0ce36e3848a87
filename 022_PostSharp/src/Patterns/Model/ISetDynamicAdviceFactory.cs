namespace PostSharp.Patterns.Model
{
    internal interface ISetDynamicAdviceFactory<in TPayload>
    {
        IDynamicAdvice Create( IDynamicallyAdvisableSet set, TPayload payload );
    }
}
