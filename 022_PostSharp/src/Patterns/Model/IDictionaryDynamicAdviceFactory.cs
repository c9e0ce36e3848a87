namespace PostSharp.Patterns.Model
{
    internal interface IDictionaryDynamicAdviceFactory<in TPayload>
    {
        IDynamicAdvice Create( IDynamicallyAdvisableDictionary dictionary, TPayload payload );
    }
}
