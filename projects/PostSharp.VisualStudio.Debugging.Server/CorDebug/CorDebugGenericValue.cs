using Microsoft.VisualStudio.CorDebugInterop;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    /// <summary>
    /// Wrapper around <see cref="ICorDebugGenericValue"/>, a primitive value read and written as its bytes (written from its
    /// callers, 093's thread wrapper; no part holds it).
    /// </summary>
    internal struct CorDebugGenericValue
    {
        private readonly ICorDebugGenericValue rawValue;
        private readonly CorDebugContext context;

        public CorDebugGenericValue( CorDebugContext context, ICorDebugGenericValue rawValue )
        {
            this.context = context;
            this.rawValue = rawValue;
        }

        public unsafe byte[] GetBinaryValue()
        {
            this.rawValue.GetSize( out var size );
            var bytes = new byte[size];

            fixed ( byte* pBytes = bytes )
            {
                this.rawValue.GetValue( new System.IntPtr( pBytes ) );
            }

            return bytes;
        }

        public unsafe void SetBinaryValue( byte[] bytes )
        {
            fixed ( byte* pBytes = bytes )
            {
                this.rawValue.SetValue( new System.IntPtr( pBytes ) );
            }
        }
    }
}
