using Microsoft.VisualStudio.CorDebugInterop;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    /// <summary>
    /// Wrapper around <see cref="ICorDebugReferenceValue"/> (written from its callers, 093's thread wrapper and async stack
    /// walker; no part holds it).
    /// </summary>
    internal struct CorDebugReferenceValue
    {
        private readonly ICorDebugReferenceValue rawValue;
        private readonly CorDebugContext context;

        public CorDebugReferenceValue( CorDebugContext context, ICorDebugReferenceValue rawValue )
        {
            this.context = context;
            this.rawValue = rawValue;
        }

        /// <summary>
        /// The value referenced, or <c>null</c> for a null reference.
        /// </summary>
        public CorDebugValue? Dereference()
        {
            if ( this.rawValue.IsNull( out var isNull ) != 0 || isNull != 0 )
            {
                return null;
            }

            if ( this.rawValue.Dereference( out var value ) != 0 || value == null )
            {
                return null;
            }

            return new CorDebugValue( this.context, value );
        }
    }
}
