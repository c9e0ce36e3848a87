/*
 * Memoises an integer assignment distance for each ordered pair of type signatures. The expected
 * sequence is to call TryGetAssignmentDistance and, on a miss, compute the distance and call
 * AddAssignmentDistance. InvalidateTypeAssignmentDistance drops every entry at once, for example
 * after the types change.
 */
namespace PostSharp.Sdk.CodeModel
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Encapsulates a cache for some methods of the <see cref="Domain"/>.
    /// </summary>
    public class DomainCache
    {
        private Dictionary<TypePairKey, int> typeAssignmentDistanceCache = new Dictionary<TypePairKey,int>( 512 );

        internal bool TryGetAssignmentDistance( ITypeSignature source, ITypeSignature destination, out int distance )
        {
            TypePairKey key = new  TypePairKey(source, destination);
            return this.typeAssignmentDistanceCache.TryGetValue( key, out distance  );
        }

        internal void AddAssignmentDistance( ITypeSignature source, ITypeSignature destination, int distance )
        {
            TypePairKey key = new TypePairKey(source, destination);
            // Dictionary.Add throws if the pair is already present, so a distance may only be
            // added after a failed lookup.
            this.typeAssignmentDistanceCache.Add( key, distance );
        }

        public void InvalidateTypeAssignmentDistance()
        {
            this.typeAssignmentDistanceCache.Clear();
        }

        /// <summary>
        /// Implementing IEquatable lets the dictionary's default comparer call the typed Equals
        /// without boxing the key.
        /// </summary>
        private struct TypePairKey :  IEquatable<TypePairKey>
        {
            private readonly ITypeSignature source;
            private readonly ITypeSignature destination;

            public TypePairKey( ITypeSignature type1, ITypeSignature type2)
            {
                this.source = type1;
                this.destination = type2;
            }

            public override int GetHashCode()
            {
                return HashCombiner.Combine( source.GetHashCode(), destination.GetHashCode() );
            }
            
            public bool Equals( TypePairKey other )
            {
                // Signatures are compared by reference, so two distinct but equivalent signature
                // objects get separate cache entries.
                return ( (object) source == (object) other.source && (object) destination == (object) other.destination );
            }
        }
    }
}
