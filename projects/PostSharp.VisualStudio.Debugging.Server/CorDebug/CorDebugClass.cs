using Microsoft.VisualStudio.CorDebugInterop;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    /// <summary>
    /// Wrapper around <see cref="ICorDebugClass"/> (written from its callers, 093's thread wrapper and the object values'
    /// fields; no part holds it).
    /// </summary>
    internal struct CorDebugClass
    {
        private readonly CorDebugContext context;

        public CorDebugClass( CorDebugContext context, ICorDebugClass rawValue )
        {
            this.context = context;
            this.RawValue = rawValue;
        }

        public ICorDebugClass RawValue { get; }

        /// <summary>
        /// The value of a static field of the class, or <c>null</c>.
        /// </summary>
        public CorDebugValue? GetStaticFieldValue( string name )
        {
            var field = this.context.GetReflectedType( this.RawValue )?.FindField( name );

            if ( field == null || this.RawValue.GetStaticFieldValue( (uint) field.Token, null, out var value ) != 0 || value == null )
            {
                return null;
            }

            return new CorDebugValue( this.context, value );
        }
    }
}
