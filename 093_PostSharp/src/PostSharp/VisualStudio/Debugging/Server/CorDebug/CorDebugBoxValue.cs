/*
 * Wraps a debugger boxed value with its context. GetObject reads the inner object from the runtime
 * and wraps it in a CorDebugObjectValue, or returns null when the runtime gives none.
 */
namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    using Microsoft.VisualStudio.CorDebugInterop;

    /// <summary>
    /// Wrapper around <see cref="ICorDebugBoxValue"/>.
    /// </summary>
    internal struct CorDebugBoxValue
    {
        private ICorDebugBoxValue rawValue;
        private CorDebugContext context;

        public CorDebugContext Context => this.context;

        public ICorDebugBoxValue RawValue => this.rawValue;

        public CorDebugBoxValue(CorDebugContext context, ICorDebugBoxValue rawValue)
        {
            this.context = context;
            this.rawValue = rawValue;
        }


        public CorDebugObjectValue? GetObject()
        {
            ICorDebugObjectValue corValue;
            this.rawValue.GetObject(out corValue);
            if (corValue == null)
            {
                return null;
            }
            else
            {
                // The same context is handed on so that the unboxed object stays tied to the
                // context this box came from.
                return new CorDebugObjectValue(this.context, corValue);
            }
        }
    }
}
