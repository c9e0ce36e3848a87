using Microsoft.VisualStudio.CorDebugInterop;

namespace PostSharp.VisualStudio.Debugging.Server.CorDebug
{
    // What 093's thread wrapper and async stack walker ask of a value (no part holds it): its views as a reference, an
    // object, a primitive, an array or a box, where the runtime's value is one (else null).
    internal partial struct CorDebugValue
    {
        public CorDebugReferenceValue? AsReference()
            => this.rawValue is ICorDebugReferenceValue value ? new CorDebugReferenceValue( this.context, value ) : (CorDebugReferenceValue?) null;

        public CorDebugObjectValue? AsObject()
            => this.rawValue is ICorDebugObjectValue value ? new CorDebugObjectValue( this.context, value ) : (CorDebugObjectValue?) null;

        public CorDebugGenericValue? AsGeneric()
            => this.rawValue is ICorDebugGenericValue value ? new CorDebugGenericValue( this.context, value ) : (CorDebugGenericValue?) null;

        public CorDebugArrayValue? AsArray()
            => this.rawValue is ICorDebugArrayValue value ? new CorDebugArrayValue( this.context, value ) : (CorDebugArrayValue?) null;

        public CorDebugBoxValue? AsBox()
            => this.rawValue is ICorDebugBoxValue value ? new CorDebugBoxValue( this.context, value ) : (CorDebugBoxValue?) null;
    }
}
