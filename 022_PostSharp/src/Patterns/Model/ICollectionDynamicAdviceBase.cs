namespace PostSharp.Patterns.Model
{
    internal interface ICollectionDynamicAdviceBase : IDynamicAdvice, IDynamicInterfaceImplementation
    {
        bool IsReadOnly( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices );

        bool IsSynchronized( AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices );
    }
}
