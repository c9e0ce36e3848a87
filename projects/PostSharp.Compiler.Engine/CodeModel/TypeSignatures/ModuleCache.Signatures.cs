using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    partial class ModuleCache
    {
        private GenericMap? identityGenericMap;

        /// <summary>
        /// Gets the signature of an intrinsic type in the module.
        /// </summary>
        public IntrinsicTypeSignature GetIntrinsic( IntrinsicType intrinsicType ) => IntrinsicTypeSignature.GetInstance( intrinsicType, this.module );

        /// <summary>
        /// Gets the boxed form of an intrinsic type in the module.
        /// </summary>
        public BoxedTypeSignature GetIntrinsicBoxedType( IntrinsicType intrinsicType )
            => new BoxedTypeSignature( IntrinsicTypeSignature.GetInstance( intrinsicType, this.module ) );

        /// <summary>
        /// Gets the reference to a generic parameter of the module.
        /// </summary>
        public GenericParameterTypeSignature GetGenericParameter( int ordinal, GenericParameterKind kind )
            => GenericParameterTypeSignature.GetInstance( this.module, ordinal, kind );

        /// <summary>
        /// Gets the references to the first <paramref name="count"/> generic parameters of a kind (<c>!0, !1 …</c>).
        /// </summary>
        public ITypeSignature[] GetGenericParameterArray( int count, GenericParameterKind kind )
        {
            ITypeSignature[] array = new ITypeSignature[count];
            for ( int i = 0; i < count; i++ )
            {
                array[i] = GenericParameterTypeSignature.GetInstance( this.module, i, kind );
            }

            return array;
        }

        /// <summary>
        /// Gets the map that binds every generic parameter to itself.
        /// </summary>
        public GenericMap IdentityGenericMap
        {
            get
            {
                if ( this.identityGenericMap == null )
                {
                    this.identityGenericMap = GenericMap.GetIdentity( this.module );
                }

                return this.identityGenericMap.Value;
            }
        }
    }
}
