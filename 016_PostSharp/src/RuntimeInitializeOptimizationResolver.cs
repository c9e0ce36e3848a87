/*
 * Reads a method's runtime-initialize optimizations through AdviceAnalyzer.GetCachedOptimizations,
 * checking the tag and then the attribute, and falls back to the enum's zero value.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;

internal static class RuntimeInitializeOptimizationResolver
{
  public static RuntimeInitializeOptimizations GetRuntimeInitializeOptimizations( AspectWeaver aspectWeaver, MethodDefDeclaration method )
  {
    long? opt = AdviceAnalyzer.GetCachedOptimizations( aspectWeaver, method, typeof (RuntimeInitializeOptimizationAttribute),
      false );

    // The nullable cast keeps null as null, so the ?? below maps a missing or unlicensed lookup to
    // the default value.
    RuntimeInitializeOptimizations? rio = (RuntimeInitializeOptimizations?) opt;

    return rio ?? default(RuntimeInitializeOptimizations);
  }
}
