namespace PostSharp.Patterns.Model
{
    internal interface ICollectionDynamicAdviceFactory<in TPayload>
    {
        IDynamicAdvice Create( IDynamicallyAdvisableCollection collection, TPayload payload );
    }
}
