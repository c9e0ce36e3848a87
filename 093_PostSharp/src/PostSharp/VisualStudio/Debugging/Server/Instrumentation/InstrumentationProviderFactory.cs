/*
 * Hands out one InstrumentationProvider per runtime instance. The ConditionalWeakTable holds the
 * instance without keeping it alive, and GetValue returns the one stored provider to every caller,
 * creating it on first request.
 */
using System.Runtime.CompilerServices;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    static class InstrumentationProviderFactory
    {
        private static readonly ConditionalWeakTable<IRuntimeInstance, IInstrumentationProvider> _instrumentationProviders
            = new ConditionalWeakTable<IRuntimeInstance, IInstrumentationProvider>();

        internal static IInstrumentationProvider GetInstrumentationProvider(IRuntimeInstance runtimeInstance)
        {
            return _instrumentationProviders.GetValue(runtimeInstance, x => new InstrumentationProvider(x));
        }
    }
}
