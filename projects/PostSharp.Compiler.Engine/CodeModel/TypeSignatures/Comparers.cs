/*
 * Compares type signatures, method signatures, methods, generic maps and serialized values by
 * structure rather than by reference, so they can serve as dictionary and set keys. Each
 * comparer's hash code covers only parts its equality also checks, so equal items always land in
 * the same bucket. Most comparers are stateless singletons returned by GetInstance.
 * MethodSignatureComparer instead carries binding options that steer both its equality and its
 * hash.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Compares type signatures structurally (a reference and the definition it stands for, an intrinsic and the core
    /// library type, equal constructed signatures), with their canonical hash codes; also lists of them.
    /// </summary>
    public sealed class TypeComparer : IEqualityComparer<ITypeSignature>, IEqualityComparer<TypeSignature>, IEqualityComparer<IList<ITypeSignature>>,
                                       IEqualityComparer
    {
        /// <summary>
        /// Stateless, so one shared instance serves every caller; the private constructor stops
        /// others from being created.
        /// </summary>
        private static readonly TypeComparer instance = new TypeComparer();

        private TypeComparer()
        {
        }

        public static TypeComparer GetInstance() => instance;

        public bool Equals( ITypeSignature x, ITypeSignature y )
        {
            // Two nulls are equal and a single null is unequal, so TypeEquals never receives null.
            if ( x == null || y == null )
            {
                return ReferenceEquals( x, y );
            }

            return TypeSignature.TypeEquals( x, y, BindingOptions.Default );
        }

        /// <summary>
        /// No null check: a null argument throws. For hashed use, signatures that TypeEquals
        /// matches must give the same canonical hash.
        /// </summary>
        public int GetHashCode( ITypeSignature obj ) => obj.GetCanonicalHashCode();

        /// <summary>
        /// Casting x picks the ITypeSignature overload instead of calling this method again; y
        /// converts implicitly.
        /// </summary>
        public bool Equals( TypeSignature x, TypeSignature y ) => this.Equals( (ITypeSignature) x, y );

        public int GetHashCode( TypeSignature obj ) => obj.GetCanonicalHashCode();

        public bool Equals( IList<ITypeSignature> x, IList<ITypeSignature> y )
        {
            if ( x == null || y == null )
            {
                return ReferenceEquals( x, y );
            }

            // Lists of different lengths are rejected before any element is compared.
            if ( x.Count != y.Count )
            {
                return false;
            }

            // Comparison is by position, so [int, string] and [string, int] are unequal.
            for ( int i = 0; i < x.Count; i++ )
            {
                if ( !this.Equals( x[i], y[i] ) )
                {
                    return false;
                }
            }

            return true;
        }

        public int GetHashCode( IList<ITypeSignature> obj )
        {
            // Seeding with the count makes an empty list hash to 0.
            int hashCode = obj.Count;
            foreach ( ITypeSignature type in obj )
            {
                hashCode = TypeSignature.CombineHashCodes( hashCode, type.GetCanonicalHashCode() );
            }

            return hashCode;
        }

        /// <summary>
        /// When either argument is not a type signature, this falls back to the static
        /// object.Equals, which is plain default equality.
        /// </summary>
        bool IEqualityComparer.Equals( object x, object y )
            => x is ITypeSignature typeX && y is ITypeSignature typeY ? this.Equals( typeX, typeY ) : Equals( x, y );

        /// <summary>
        /// Unlike Equals, any argument that is not a type signature, including null, throws rather
        /// than hashing.
        /// </summary>
        int IEqualityComparer.GetHashCode( object obj )
            => obj is ITypeSignature type ? type.GetCanonicalHashCode() : throw new ArgumentException( "A type signature was expected.", nameof(obj) );
    }

    /// <summary>
    /// Compares method signatures (return and parameter types, generic parameter count; the calling convention when
    /// asked).
    /// </summary>
    public sealed class MethodSignatureComparer : IEqualityComparer<IMethodSignature>
    {
        /// <summary>
        /// Two cached instances cover the common option sets; the public constructor allows any
        /// other combination.
        /// </summary>
        private static readonly MethodSignatureComparer defaultInstance = new MethodSignatureComparer( BindingOptions.BindingEqualityOptions );

        private static readonly MethodSignatureComparer callingConventionInstance =
            new MethodSignatureComparer( BindingOptions.BindingEqualityOptions | BindingOptions.RespectCallingConvention );

        private readonly BindingOptions bindingOptions;

        public MethodSignatureComparer( BindingOptions bindingOptions )
        {
            this.bindingOptions = bindingOptions;
        }

        public static MethodSignatureComparer GetInstance() => defaultInstance;

        public static MethodSignatureComparer GetInstance( bool respectCallingConvention ) => respectCallingConvention ? callingConventionInstance : defaultInstance;

        public bool Equals( IMethodSignature x, IMethodSignature y ) => MethodSignature.Equals( x, y, this.bindingOptions );

        public int GetHashCode( IMethodSignature obj )
        {
            // The hash covers only what the options make relevant, so signatures that differ only
            // in a skipped part still hash alike.
            int hashCode = TypeSignature.CombineHashCodes( obj.ParameterCount, obj.GenericParameterCount );
            if ( ( this.bindingOptions & BindingOptions.RespectCallingConvention ) != 0 )
            {
                // The Generic flag is masked out because generic-ness is already in the seed
                // through GenericParameterCount.
                hashCode = TypeSignature.CombineHashCodes( hashCode, (int) ( obj.CallingConvention & ~CallingConvention.Generic ) );
            }

            // The return type is hashed only when IgnoreReturnType is clear.
            if ( ( this.bindingOptions & BindingOptions.IgnoreReturnType ) == 0 )
            {
                hashCode = TypeSignature.CombineHashCodes( hashCode, obj.ReturnType.GetCanonicalHashCode() );
            }

            for ( int i = 0; i < obj.ParameterCount; i++ )
            {
                hashCode = TypeSignature.CombineHashCodes( hashCode, obj.GetParameterType( i ).GetCanonicalHashCode() );
            }

            return hashCode;
        }
    }

    /// <summary>
    /// Compares methods by name and by the definition they resolve to (a method and a reference to it, seen from any
    /// module), else by signature; the hash code takes the name and the parameter types.
    /// </summary>
    public sealed class MethodComparer : IEqualityComparer<IMethod>
    {
        private static readonly MethodComparer instance = new MethodComparer();

        private MethodComparer()
        {
        }

        public static MethodComparer GetInstance() => instance;

        public bool Equals( IMethod x, IMethod y )
        {
            if ( x == null || y == null )
            {
                return ReferenceEquals( x, y );
            }

            // A method and a reference to it, even from another module, compare equal through
            // DefinitionMatchesReference.
            return x.DefinitionMatchesReference( y, BindingOptions.BindingEqualityOptions );
        }

        public int GetHashCode( IMethod obj )
        {
            // The declaring type and return type are left out of the hash. Same-named methods with
            // equal parameter types therefore collide, and Equals tells them apart.
            int hashCode = TypeSignature.CombineHashCodes( obj.Name.GetHashCode(), obj.ParameterCount );
            for ( int i = 0; i < obj.ParameterCount; i++ )
            {
                hashCode = TypeSignature.CombineHashCodes( hashCode, obj.GetParameterType( i ).GetCanonicalHashCode() );
            }

            return hashCode;
        }
    }

    /// <summary>
    /// Compares generic maps argument by argument.
    /// </summary>
    public sealed class GenericMapComparer : IEqualityComparer<GenericMap>, IEqualityComparer
    {
        private static readonly GenericMapComparer instance = new GenericMapComparer();

        private GenericMapComparer()
        {
        }

        public static GenericMapComparer GetInstance() => instance;

        /// <summary>
        /// GenericMap is a struct, so these overloads need no null check.
        /// </summary>
        public bool Equals( GenericMap x, GenericMap y ) => x.Equals( y );

        public int GetHashCode( GenericMap obj ) => obj.GetHashCode();

        /// <summary>
        /// Unboxing throws for null or for any object that is not a GenericMap.
        /// </summary>
        bool IEqualityComparer.Equals( object x, object y ) => this.Equals( (GenericMap) x, (GenericMap) y );

        int IEqualityComparer.GetHashCode( object obj ) => this.GetHashCode( (GenericMap) obj );
    }

    /// <summary>
    /// Compares serialized values by type and value.
    /// </summary>
    public sealed class SerializedValueComparer : IEqualityComparer<SerializedValue>
    {
        private static readonly SerializedValueComparer instance = new SerializedValueComparer();

        private SerializedValueComparer()
        {
        }

        public static SerializedValueComparer GetInstance() => instance;

        public bool Equals( SerializedValue x, SerializedValue y )
        {
            if ( x == null || y == null )
            {
                // Same null rule as the type comparer: both null are equal, and one null is
                // unequal.
                return ReferenceEquals( x, y );
            }

            return x.IsEquivalentTo( y );
        }

        /// <summary>
        /// A null value throws here.
        /// </summary>
        public int GetHashCode( SerializedValue obj ) => obj.GetCanonicalHashCode();
    }
}
