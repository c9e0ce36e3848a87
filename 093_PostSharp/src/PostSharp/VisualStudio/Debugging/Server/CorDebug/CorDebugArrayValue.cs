/*
 * Wraps a debugger array value together with the context it was read in, and gives its element
 * count and indexed element access. Each non-null element comes back as a CorDebugValue that
 * carries the same context as the array.
 */
using Microsoft.VisualStudio.CorDebugInterop;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    /// <summary>
    /// Wrapper around <see cref="ICorDebugArrayValue"/>.
    /// </summary>
    internal struct CorDebugArrayValue
    {
        private ICorDebugArrayValue rawValue;
        private CorDebugContext context;

        public CorDebugContext Context => this.context;

        public ICorDebugArrayValue RawValue => this.rawValue;

        public CorDebugArrayValue(CorDebugContext context, ICorDebugArrayValue rawValue)
        {
            this.context = context;
            this.rawValue = rawValue;
        }

        public int Count
        {
            get
            {
                this.rawValue.GetCount(out var n);
                return (int)n;
            }
        }

        public CorDebugValue? this[int index]
        {
            get
            {
                // The int index is cast to uint, so a negative index reaches the runtime as a
                // large unsigned position.
                this.rawValue.GetElementAtPosition((uint)index, out var corValue);
                // If the runtime returns no element, the indexer yields null instead of a wrapper,
                // so callers must check for a value.
                if (corValue == null)
                {
                    return null;
                }
                else
                {
                    return new CorDebugValue(this.context, corValue);
                }
            }
        }
    }
}
