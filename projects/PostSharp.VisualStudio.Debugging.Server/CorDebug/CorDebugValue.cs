using Microsoft.VisualStudio.CorDebugInterop;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    /// <summary>
    /// Wrapper around <see cref="ICorDebugValue"/> (written from its callers, as 093's array and box wrappers are; no part holds it).
    /// </summary>
    internal partial struct CorDebugValue
    {
        private ICorDebugValue rawValue;
        private CorDebugContext context;

        public CorDebugContext Context => this.context;

        public ICorDebugValue RawValue => this.rawValue;

        public CorDebugValue( CorDebugContext context, ICorDebugValue rawValue )
        {
            this.context = context;
            this.rawValue = rawValue;
        }
    }
}
