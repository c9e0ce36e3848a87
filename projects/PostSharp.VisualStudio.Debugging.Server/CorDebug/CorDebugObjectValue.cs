using Microsoft.VisualStudio.CorDebugInterop;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    /// <summary>
    /// Wrapper around <see cref="ICorDebugObjectValue"/> (written from its callers, as 093's array and box wrappers are;
    /// no part holds it).
    /// </summary>
    internal partial struct CorDebugObjectValue
    {
        private ICorDebugObjectValue rawValue;
        private CorDebugContext context;

        public CorDebugContext Context => this.context;

        public ICorDebugObjectValue RawValue => this.rawValue;

        public CorDebugObjectValue( CorDebugContext context, ICorDebugObjectValue rawValue )
        {
            this.context = context;
            this.rawValue = rawValue;
        }
    }
}
