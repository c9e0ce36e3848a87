using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Binds generic parameters (by kind and ordinal) to arguments: the type arguments of a generic type instance and
    /// the method arguments of a generic method instance. A parameter that the map does not bind maps to itself, so
    /// <see cref="Empty"/> (and <see cref="GetIdentity"/>) change nothing.
    /// </summary>
    public partial struct GenericMap : IEquatable<GenericMap>
    {
        private static readonly ITypeSignature[] noTypes = new ITypeSignature[0];

        private readonly ITypeSignature[] typeArguments;
        private readonly ITypeSignature[] methodArguments;
        private readonly GenericMapFlags flags;

        /// <summary>
        /// The map that binds nothing.
        /// </summary>
        public static readonly GenericMap Empty = default;

        public GenericMap( ModuleDeclaration module, IList<ITypeSignature> genericTypeArguments, IList<ITypeSignature> genericMethodArguments = null )
        {
            this.Module = module;
            this.typeArguments = ToArray( genericTypeArguments );
            this.methodArguments = ToArray( genericMethodArguments );
            this.flags = this.typeArguments.Length + this.methodArguments.Length > 0 ? GenericMapFlags.NonEmpty : GenericMapFlags.None;
        }

        /// <summary>
        /// Takes the type arguments of <paramref name="genericTypeMap"/> and binds the method arguments to
        /// <paramref name="genericMethodArguments"/>.
        /// </summary>
        public GenericMap( ModuleDeclaration module, GenericMap genericTypeMap, IEnumerable<ITypeSignature> genericMethodArguments )
        {
            this.Module = module;
            this.typeArguments = genericTypeMap.typeArguments ?? noTypes;
            this.methodArguments = ToArray( genericMethodArguments as IList<ITypeSignature> ?? genericMethodArguments?.ToList() );
            this.flags = this.typeArguments.Length + this.methodArguments.Length > 0 ? GenericMapFlags.NonEmpty : GenericMapFlags.None;
        }

        private GenericMap( ModuleDeclaration module, GenericMapFlags flags )
        {
            this.Module = module;
            this.typeArguments = noTypes;
            this.methodArguments = noTypes;
            this.flags = flags;
        }

        /// <summary>
        /// Gets the identity map of <paramref name="module"/>: every parameter maps to itself (the map a module's cache
        /// hands out as its identity map).
        /// </summary>
        public static GenericMap GetIdentity( ModuleDeclaration module ) => new GenericMap( module, GenericMapFlags.Identity );

        private static ITypeSignature[] ToArray( IList<ITypeSignature> types )
        {
            if ( types == null || types.Count == 0 )
            {
                return noTypes;
            }

            ITypeSignature[] array = new ITypeSignature[types.Count];
            types.CopyTo( array, 0 );
            return array;
        }

        public ModuleDeclaration Module { get; }

        /// <summary>
        /// Gets whether the map binds no parameter.
        /// </summary>
        public bool IsEmpty => ( this.flags & GenericMapFlags.NonEmpty ) == 0;

        internal bool IsIdentity => ( this.flags & GenericMapFlags.Identity ) != 0;

        public int GenericTypeParameterCount => this.typeArguments?.Length ?? 0;

        public int GenericMethodParameterCount => this.methodArguments?.Length ?? 0;

        public ITypeSignature GetGenericTypeParameter( int ordinal ) => this.typeArguments[ordinal];

        public ITypeSignature GetGenericMethodParameter( int ordinal ) => this.methodArguments[ordinal];

        public IList<ITypeSignature> GetGenericTypeParameters() => new ReadOnlyCollection<ITypeSignature>( this.typeArguments ?? noTypes );

        public IList<ITypeSignature> GetGenericMethodParameters() => new ReadOnlyCollection<ITypeSignature>( this.methodArguments ?? noTypes );

        /// <summary>
        /// Gets the type arguments of the current map with their generic parameters bound by <paramref name="genericMap"/>.
        /// </summary>
        public IList<ITypeSignature> MapGenericTypeParameters( GenericMap genericMap ) => Map( this.typeArguments ?? noTypes, genericMap );

        private static ITypeSignature[] Map( ITypeSignature[] types, GenericMap genericMap )
        {
            ITypeSignature[] result = new ITypeSignature[types.Length];
            for ( int i = 0; i < types.Length; i++ )
            {
                result[i] = types[i].MapGenericArguments( genericMap );
            }

            return result;
        }

        /// <summary>
        /// Composes two maps: the result binds each parameter to what the current map binds it to, with the generic
        /// parameters of that argument bound by <paramref name="genericMap"/>. A kind of parameters that the current map
        /// does not bind takes the arguments of <paramref name="genericMap"/>.
        /// </summary>
        public GenericMap Apply( GenericMap genericMap )
        {
            if ( this.IsEmpty )
            {
                return genericMap.IsEmpty && genericMap.Module == null ? new GenericMap( this.Module, this.flags ) : genericMap;
            }

            if ( genericMap.IsEmpty )
            {
                return this;
            }

            ITypeSignature[] types = this.GenericTypeParameterCount > 0 ? Map( this.typeArguments, genericMap ) : genericMap.typeArguments;
            ITypeSignature[] methods = this.GenericMethodParameterCount > 0 ? Map( this.methodArguments, genericMap ) : genericMap.methodArguments;

            return new GenericMap( this.Module ?? genericMap.Module, types, methods );
        }

        /// <summary>
        /// Translates the arguments into <paramref name="targetModule"/>.
        /// </summary>
        public GenericMap Translate( ModuleDeclaration targetModule )
        {
            if ( targetModule == this.Module )
            {
                return this;
            }

            if ( this.IsEmpty )
            {
                return new GenericMap( targetModule, this.flags );
            }

            ITypeSignature[] types = new ITypeSignature[this.GenericTypeParameterCount];
            for ( int i = 0; i < types.Length; i++ )
            {
                types[i] = this.typeArguments[i].TranslateType( targetModule );
            }

            ITypeSignature[] methods = new ITypeSignature[this.GenericMethodParameterCount];
            for ( int i = 0; i < methods.Length; i++ )
            {
                methods[i] = this.methodArguments[i].TranslateType( targetModule );
            }

            return new GenericMap( targetModule, types, methods );
        }

        public bool Equals( GenericMap other )
        {
            if ( this.GenericTypeParameterCount != other.GenericTypeParameterCount ||
                 this.GenericMethodParameterCount != other.GenericMethodParameterCount )
            {
                return false;
            }

            for ( int i = 0; i < this.GenericTypeParameterCount; i++ )
            {
                if ( !TypeSignature.TypeEquals( this.typeArguments[i], other.typeArguments[i], BindingOptions.Default ) )
                {
                    return false;
                }
            }

            for ( int i = 0; i < this.GenericMethodParameterCount; i++ )
            {
                if ( !TypeSignature.TypeEquals( this.methodArguments[i], other.methodArguments[i], BindingOptions.Default ) )
                {
                    return false;
                }
            }

            return true;
        }

        public override bool Equals( object obj ) => obj is GenericMap other && this.Equals( other );

        public override int GetHashCode()
        {
            int hashCode = this.GenericTypeParameterCount * 31 + this.GenericMethodParameterCount;
            for ( int i = 0; i < this.GenericTypeParameterCount; i++ )
            {
                hashCode = TypeSignature.CombineHashCodes( hashCode, this.typeArguments[i].GetCanonicalHashCode() );
            }

            for ( int i = 0; i < this.GenericMethodParameterCount; i++ )
            {
                hashCode = TypeSignature.CombineHashCodes( hashCode, this.methodArguments[i].GetCanonicalHashCode() );
            }

            return hashCode;
        }

        public override string ToString()
        {
            if ( this.IsEmpty )
            {
                return this.IsIdentity ? "{identity}" : "{}";
            }

            StringBuilder stringBuilder = new StringBuilder( "{" );
            for ( int i = 0; i < this.GenericTypeParameterCount; i++ )
            {
                stringBuilder.Append( i == 0 ? "!" : ", !" ).Append( i ).Append( '=' ).Append( this.typeArguments[i].GetReflectionName() );
            }

            for ( int i = 0; i < this.GenericMethodParameterCount; i++ )
            {
                stringBuilder.Append( i == 0 && this.GenericTypeParameterCount == 0 ? "!!" : ", !!" ).Append( i ).Append( '=' )
                             .Append( this.methodArguments[i].GetReflectionName() );
            }

            return stringBuilder.Append( '}' ).ToString();
        }
    }
}
