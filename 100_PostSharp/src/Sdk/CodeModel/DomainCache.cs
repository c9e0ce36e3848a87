/*
 * Caches assignment distances between ordered pairs of type signatures, keyed on the reference
 * identity of both signatures. Callers look a pair up with TryGetTypeAssignmentDistance, add the
 * distance on a miss, and drop all entries with InvalidateTypeAssignmentDistance.
 */
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.CodeModel
{
    internal class DomainCache
    {
        /// <summary>
        /// Starts with room for 512 pairs before the dictionary has to grow.
        /// </summary>
        private readonly Dictionary<TypePair, int> typeAssignmentDistance = new Dictionary<TypePair, int>( 512 );

        internal bool TryGetTypeAssignmentDistance(ITypeSignature baseType, ITypeSignature derivedType, out int distance )
        {
            return typeAssignmentDistance.TryGetValue( new TypePair( baseType, derivedType ), out distance );
        }

        internal void AddAssignmentDistance(ITypeSignature baseType, ITypeSignature derivedType, int distance)
        {
            // Dictionary.Add throws ArgumentException if the pair is already cached, so callers
            // must look up first.
            typeAssignmentDistance.Add( new TypePair( baseType, derivedType ), distance );
        }

        public void InvalidateTypeAssignmentDistance()
        {
            typeAssignmentDistance.Clear();        
        }

        private struct TypePair : System.IEquatable<TypePair>
        {
            private readonly ITypeSignature type1, type2;

            public TypePair(ITypeSignature type1, ITypeSignature type2)
            {
                this.type1 = type1;
                this.type2 = type2;
            }

            public override int GetHashCode()
            {
                // Order matters: (A, B) and (B, A) hash differently and are distinct keys.
                return HashCodeHelper.CombineHashCodes( type1.GetHashCode(), type2.GetHashCode() );
            }

            public override bool Equals(object obj)
            {
                return obj is TypePair && Equals((TypePair) obj);
            }

            public bool Equals(TypePair other)
            {
                // Identity, not structural equality: two equal but separate signature objects give
                // separate cache entries.
                return ReferenceEquals(type1, other.type1) && ReferenceEquals(type2, other.type2);
            }
        }
    }
}
