namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    /// <summary>
    /// The instrumented threads of an <see cref="IInstrumentationProvider"/>.
    /// </summary>
    internal class InstrumentedThreadManager
    {
        public InstrumentedThreadManager(IInstrumentationProvider instrumentationProvider)
        {
            this.InstrumentationProvider = instrumentationProvider;
        }

        private IInstrumentationProvider InstrumentationProvider { get; }
    }
}
