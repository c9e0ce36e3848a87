/*
 * Keeps three BuildTimeLogger fields that the static constructor passes to
 * BuildTimeLogger.WhenLoggerEnabled as assignment callbacks; each field is null until its callback
 * runs, so readers must check it first.
 */
using System.Reflection;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Sdk.Utilities;

namespace PostSharp
{
    [Obfuscation(Exclude = true)]
    internal static class EarlyTrace
    {
        internal static BuildTimeLogger AssemblyBinder, StrongName, Benchmark;

        static EarlyTrace()
        {
            BuildTimeLogger.WhenLoggerEnabled("AssemblyBinder", delegate(BuildTimeLogger l) { AssemblyBinder = l; });
            BuildTimeLogger.WhenLoggerEnabled("StrongName", delegate(BuildTimeLogger l) { StrongName = l; });
            BuildTimeLogger.WhenLoggerEnabled("Benchmark", delegate(BuildTimeLogger l) { Benchmark = l; });
        }
    }
}
