using System.Collections.Generic;

namespace PostSharp.Sdk.Utilities
{
    public sealed partial class Benchmark
    {
        /// <summary>
        /// Gets the benchmark of a category, created at the first call (for the engine's static categories of
        /// <c>CoreBenchmark</c>): it measures from then on and is reported when its category is enabled.
        /// </summary>
        public static Benchmark GetInstance( string category )
        {
            Benchmark benchmark = null;
            WhenBenchmarkEnabled( category, b => benchmark = b, true );
            return benchmark;
        }
    }
}
