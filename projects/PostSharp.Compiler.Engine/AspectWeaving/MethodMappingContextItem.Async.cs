namespace PostSharp.Sdk.AspectInfrastructure
{
    // The context item of the async method interception (100's AsyncMethodInterceptionTransformation) beside the items of
    // 016's MethodMappingContextItem.
    public partial struct MethodMappingContextItem
    {
        public static readonly MethodMappingContextItem AsyncMethodInterceptionAdviceArgs =
            new MethodMappingContextItem( "AsyncMethodInterceptionAdviceArgs" );
    }
}
