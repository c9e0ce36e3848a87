/*
 * Reads the RuntimeInitializeOptimizations cached for a method under
 * RuntimeInitializeOptimizationAttribute, without an analyzer instance.
 */
namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
    using PostSharp.Aspects.Internals;
    using PostSharp.Sdk.CodeModel;

    internal static class RuntimeInitializeAdviceAnalyzer
    {
    	public static RuntimeInitializeOptimizations GetOptimizations( MethodDefDeclaration method )
    	{
    		// A null result from the cache becomes 0, meaning no flags.
    		return (RuntimeInitializeOptimizations) (AdviceAnalyzer.GetCachedOptimizations(
    		                                                         method, typeof (RuntimeInitializeOptimizationAttribute),
    		                                                         false) ?? 0);
    	}
    }
}
