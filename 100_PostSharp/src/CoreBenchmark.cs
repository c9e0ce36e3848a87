/*
 * Holds one Benchmark per named area of the build, each looked up once from Benchmark.GetInstance
 * when the static constructor runs on first use of the class. Callers read the fields directly,
 * and because they are readonly and set only in that constructor, each field keeps the same object
 * for the process lifetime.
 */
using System.Reflection;
using PostSharp.Sdk.Utilities;

namespace PostSharp
{
    [Obfuscation(Exclude = true)]
    internal static class CoreBenchmark
    {
        /// <summary>
        /// Readonly, so only the static constructor below can assign it.
        /// </summary>
        public static readonly Benchmark AspectWeaver;
        public static readonly Benchmark AspectInfrastructure;
        public static readonly Benchmark AssemblyBinder;
        public static readonly Benchmark CountLinesOfCode;
        public static readonly Benchmark DebugReader;
        public static readonly Benchmark Domain;
        public static readonly Benchmark InvokeTool;
        public static readonly Benchmark Miscellaneous;
        public static readonly Benchmark ModuleWriter;
        public static readonly Benchmark PeWriter;
        public static readonly Benchmark PlatformContext;
        public static readonly Benchmark Project;
        public static readonly Benchmark Task;

        /// <summary>
        /// Each field is assigned the instance for the string equal to its own name; a new field
        /// needs both its declaration and a matching assignment here, or it stays null.
        /// </summary>
        static CoreBenchmark()
        {
            CoreBenchmark.AspectWeaver = Benchmark.GetInstance("AspectWeaver");
            CoreBenchmark.AspectInfrastructure = Benchmark.GetInstance("AspectInfrastructure");
            CoreBenchmark.AssemblyBinder = Benchmark.GetInstance("AssemblyBinder");
            CoreBenchmark.CountLinesOfCode = Benchmark.GetInstance("CountLinesOfCode");
            CoreBenchmark.DebugReader = Benchmark.GetInstance("DebugReader");
            CoreBenchmark.Domain = Benchmark.GetInstance("Domain");
            CoreBenchmark.InvokeTool = Benchmark.GetInstance("InvokeTool");
            CoreBenchmark.Miscellaneous = Benchmark.GetInstance("Miscellaneous");
            CoreBenchmark.ModuleWriter = Benchmark.GetInstance("ModuleWriter");
            CoreBenchmark.PeWriter = Benchmark.GetInstance("PeWriter");
            CoreBenchmark.PlatformContext = Benchmark.GetInstance("PlatformContext");
            CoreBenchmark.Project = Benchmark.GetInstance("Project");
            CoreBenchmark.Task = Benchmark.GetInstance("Task");
        }
    }
}
