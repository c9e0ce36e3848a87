/*
 * Exposes two Benchmark fields that stay null until Benchmark.WhenBenchmarkEnabled invokes the
 * callback given for "Program" or "PostSharpObject", so callers must test for null before use.
 */
using System.Reflection;
using PostSharp.Sdk.Utilities;

namespace PostSharp
{
    [Obfuscation(Exclude = true)]
    internal static class EarlyBenchmark
    {
        public static Benchmark Program;
        public static Benchmark PostSharpObject;

        static EarlyBenchmark()
        {
            Benchmark.WhenBenchmarkEnabled("Program", delegate(Benchmark b) { EarlyBenchmark.Program = b; }, true);
            Benchmark.WhenBenchmarkEnabled("PostSharpObject",
                                           delegate(Benchmark b) { EarlyBenchmark.PostSharpObject = b; }, true);
        }
    }
}
