using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    // Field lookup with the generic binding of the declaring type, which 100's compiler adapters (backing fields) and
    // annotation values call. Held out with the type signatures by Extensibility/Extensibility.props.
    public sealed partial class TypeDefDeclaration
    {
        /// <summary>
        /// Finds the field of a name in this type or its base types, with the map that binds the generic parameters of
        /// the type that declares it in terms of the generic parameters of this type; <c>null</c> if there is none.
        /// </summary>
        public GenericFieldReference FindField( string name )
        {
            ModuleDeclaration module = this.Module;
            GenericMap map = new GenericMap( module, module.Cache.GetGenericParameterArray( this.GenericParameters.Count, GenericParameterKind.Type ) );
            HashSet<TypeDefDeclaration> seen = new HashSet<TypeDefDeclaration>();

            for ( TypeDefDeclaration type = this; type != null && seen.Add( type ); )
            {
                FieldDefDeclaration field = type.Fields.GetByName( name );
                if ( field != null )
                    return new GenericFieldReference( field, map );

                if ( type.BaseType == null )
                    break;

                ITypeSignature boundBase = type.BaseType.MapGenericArguments( map ).GetNakedType( TypeNakingOptions.IgnoreModifiers );
                type = boundBase.GetTypeDefinition( BindingOptions.DontThrowException );
                map = boundBase is GenericTypeInstanceTypeSignature instance
                    ? new GenericMap( module, instance.GenericArguments )
                    : new GenericMap( module, null );
            }

            return null;
        }
    }

    /// <summary>
    /// A field with the generic map that binds the generic parameters of its declaring type (declared in no part; the
    /// members are those that 100's callers use).
    /// </summary>
    public sealed class GenericFieldReference : GenericMemberReference
    {
        public GenericFieldReference( FieldDefDeclaration field, GenericMap genericMap ) : base( genericMap )
        {
            this.Field = field;
        }

        public FieldDefDeclaration Field { get; }

        public new GenericMap GenericMap => base.GenericMap;

        public override IMember Member => this.Field;

        public override ITypeSignature MemberType => this.Field.FieldType;

        public override TypeDefDeclaration DeclaringType => this.Field.DeclaringType;

        /// <summary>
        /// Gets the type of the field seen from <paramref name="type"/>.
        /// </summary>
        public ITypeSignature GetFieldType( ITypeSignature type ) => this.GetMemberType( type );

        /// <summary>
        /// Gets the field as a field of <paramref name="type"/> (an instance of its declaring type or of a derived type).
        /// </summary>
        public IField GetInstance( ITypeSignature type ) => this.GetInstance( type.Module, type.GetGenericContext( GenericContextOptions.None ) );

        /// <summary>
        /// Gets the field in <paramref name="module"/>, as a field of the generic instance of its declaring type that
        /// this reference's map, applied to <paramref name="genericMap"/>, gives.
        /// </summary>
        public IField GetInstance( ModuleDeclaration module, GenericMap genericMap )
        {
            IField translated = this.Field.TranslateField( module );
            if ( !this.Field.DeclaringType.IsGenericDefinition )
                return translated;

            return GenericHelper.GetFieldGenericInstance( translated, this.GenericMap.Translate( module ).Apply( genericMap ) );
        }
    }
}
