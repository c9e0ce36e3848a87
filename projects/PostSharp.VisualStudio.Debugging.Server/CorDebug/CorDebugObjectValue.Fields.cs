using Microsoft.VisualStudio.CorDebugInterop;
using PostSharp.VisualStudio.Debugging.Common.Reflection;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    // What 093's thread wrapper and async stack walker ask of an object (no part holds it): its address (an identity in
    // the debuggee), its type as the metadata reader gives it, and its fields by name.
    internal partial struct CorDebugObjectValue
    {
        public long Address
        {
            get
            {
                this.rawValue.GetAddress( out var address );
                return (long) address;
            }
        }

        public IReflectedType GetTypeDef()
            => this.rawValue.GetClass( out var corClass ) == 0 && corClass != null ? this.context.GetReflectedType( corClass ) : null;

        /// <summary>
        /// The value of a field of the object's type or of its base types, or <c>null</c>.
        /// </summary>
        public CorDebugValue? GetFieldValue( string name )
        {
            var field = this.GetTypeDef()?.FindField( name );

            if ( field == null )
            {
                return null;
            }

            var declaringClass = this.context.GetCorClassForType( field.DeclaringType );

            if ( declaringClass == null || this.rawValue.GetFieldValue( declaringClass.Value.RawValue, (uint) field.Token, out var value ) != 0 ||
                 value == null )
            {
                return null;
            }

            return new CorDebugValue( this.context, value );
        }
    }
}
