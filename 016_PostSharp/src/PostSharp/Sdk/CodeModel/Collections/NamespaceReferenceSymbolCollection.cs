/*
 * Holds a set of namespace reference symbols along with the metadata token of their owner.
 * Membership uses the symbols' own equality, which compares their encoded strings.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections
{
    public class NamespaceReferenceSymbolCollection : PostSharp.Sdk.Collections.Set<NamespaceReferenceSymbol>
    {
        /// <summary>
        /// A single comparer instance is shared by every collection, since it keeps no state.
        /// </summary>
        private static readonly NamespaceReferenceSymbolCollection.NamespaceReferenceSymbolComparer comparer = new NamespaceReferenceSymbolCollection.NamespaceReferenceSymbolComparer();

        /// <summary>
        /// Holds its default value until SetOwnerToken is called, and is read back only through
        /// GetOwnerToken.
        /// </summary>
        private MetadataToken ownerToken;

        internal NamespaceReferenceSymbolCollection(int capacity) : base(capacity, comparer)
        {
        }

        internal MetadataToken GetOwnerToken()
        {
            return this.ownerToken;
        }

        internal void SetOwnerToken(MetadataToken token)
        {
            this.ownerToken = token;
        }

        /// <summary>
        /// Forwards to the struct's Equals and GetHashCode, so two symbols built from the same
        /// namespace and alias count as duplicates in the set.
        /// </summary>
        private class NamespaceReferenceSymbolComparer : IEqualityComparer<NamespaceReferenceSymbol>
        {

            public bool Equals(NamespaceReferenceSymbol x, NamespaceReferenceSymbol y)
            {
                return x.Equals(y);
            }

            public int GetHashCode(NamespaceReferenceSymbol obj)
            {
                return obj.GetHashCode();
            }

        }

    }
}
