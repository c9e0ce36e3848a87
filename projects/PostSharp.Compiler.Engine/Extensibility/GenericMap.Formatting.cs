using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    // The lookup by kind and ordinal that 100's state-machine info calls (the element type of a Task<T> or
    // IEnumerable<T> return type). Held out with the type signatures by Extensibility.props.
    public partial struct GenericMap
    {
        /// <summary>
        /// Gets the argument bound to the generic parameter of a kind and ordinal; a parameter that the map does not bind
        /// maps to itself.
        /// </summary>
        public ITypeSignature GetGenericParameter( GenericParameterKind kind, int ordinal )
        {
            if ( kind == GenericParameterKind.Type ? ordinal < this.GenericTypeParameterCount : ordinal < this.GenericMethodParameterCount )
                return kind == GenericParameterKind.Type ? this.GetGenericTypeParameter( ordinal ) : this.GetGenericMethodParameter( ordinal );

            return GenericParameterTypeSignature.GetInstance( this.Module, ordinal, kind );
        }
    }
}
