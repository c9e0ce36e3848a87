/*
 * Hands out one InstrumentedThread per runtime thread, created on first request with the manager's
 * provider and kept in a weak table, so an entry lives no longer than the thread object that keys
 * it.
 */
using System.Runtime.CompilerServices;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    /// <summary>
    /// The instrumented threads of an <see cref="IInstrumentationProvider"/>, one per thread of the engine.
    /// </summary>
    internal class InstrumentedThreadManager
    {
        private readonly ConditionalWeakTable<IRuntimeThread, InstrumentedThread> _threads = new ConditionalWeakTable<IRuntimeThread, InstrumentedThread>();

        public InstrumentedThreadManager(IInstrumentationProvider instrumentationProvider)
        {
            this.InstrumentationProvider = instrumentationProvider;
        }

        private IInstrumentationProvider InstrumentationProvider { get; }

        public InstrumentedThread Get(IRuntimeThread thread)
        {
            // Later calls for the same thread object return the stored instance; the lambda runs
            // only when the table has no entry yet.
            return this._threads.GetValue(thread, t => new InstrumentedThread(this.InstrumentationProvider, t));
        }
    }
}
