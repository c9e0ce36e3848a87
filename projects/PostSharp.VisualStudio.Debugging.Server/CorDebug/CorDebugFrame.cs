using Microsoft.VisualStudio.CorDebugInterop;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    /// <summary>
    /// Wrapper around <see cref="ICorDebugILFrame"/>: a frame's arguments (written from its caller, 093's thread wrapper; no
    /// part holds it).
    /// </summary>
    internal struct CorDebugFrame
    {
        private readonly CorDebugContext context;
        private readonly ICorDebugILFrame rawFrame;

        public CorDebugFrame( CorDebugContext context, ICorDebugILFrame rawFrame )
        {
            this.context = context;
            this.rawFrame = rawFrame;
        }

        public int ArgumentCount
            => this.rawFrame.EnumerateArguments( out var arguments ) == 0 && arguments.GetCount( out var count ) == 0 ? (int) count : 0;

        public CorDebugValue? GetArgument( int index )
            => this.rawFrame.GetArgument( (uint) index, out var value ) == 0 && value != null ? new CorDebugValue( this.context, value ) : (CorDebugValue?) null;
    }
}
