using PostSharp.Aspects.Internals;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AdviceAnalyzers
{
    // This class seems misplaced because it doesn't analyze the weaver but to simplify the project structure and facilitate the ASAP
    // deployment of the performance improvement, we put the code here.
    static class RuntimeInitializeAdviceAnalyzer
    {
        /// <summary>
        /// Reads optimizations cached for the method under RuntimeInitializeOptimizationAttribute;
        /// when none are cached it returns the enum's zero value.
        /// </summary>
        public static PostSharp.Aspects.Internals.RuntimeInitializeOptimizations GetOptimizations( MethodDefDeclaration method )
        {
            return (PostSharp.Aspects.Internals.RuntimeInitializeOptimizations?) AdviceAnalyzer.GetCachedOptimizations( method, typeof(RuntimeInitializeOptimizationAttribute), false ) ?? default( PostSharp.Aspects.Internals.RuntimeInitializeOptimizations );
        }
    }
}
