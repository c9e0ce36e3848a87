/*
 * An Index keyed by each declaration's own MetadataToken and stored in sorted dictionaries that
 * order tokens by their numeric Value. Every instance shares one static factory and one comparer.
 */
#pragma warning disable CS0436

using System;
using System.Collections.Generic;


using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Collections
{
    internal class MetadataTokenIndex<ItemType> : Index<MetadataToken, ItemType> where ItemType : MetadataDeclaration
    {
        private static readonly SortedDictionaryFactory<MetadataToken,ItemType> factory = new SortedDictionaryFactory<MetadataToken, ItemType>( Comparer.Instance);


        private class Comparer : IComparer<MetadataToken>
        {
            public static Comparer Instance = new Comparer();

            /// <summary>
            /// Compares raw token values, so tokens sort exactly as their Value integers do.
            /// </summary>
            public int Compare(MetadataToken x, MetadataToken y)
            {
                return x.Value.CompareTo(y.Value);
            }
        }   


        public MetadataTokenIndex()
            : base( factory )
        {
        }

        protected override MetadataToken GetItemKey(ItemType value)
        {
            return value.MetadataToken; 
        }
    }
}
