/*
 * Holds the local variable symbols in a List-backed Collection and also exposes them as an IList
 * of ISyntaxLocalVariable. The typed Collection members can still change the items. The interface
 * view is read-only: its Add, Remove, Insert and indexer setter throw NotSupportedException. Its
 * lookups cast the argument first, so an item that is not a LocalVariableSymbol is treated as
 * absent.
 */
namespace PostSharp.Sdk.CodeModel.Collections
{
    using ISyntaxLocalVariable = PostSharp.Reflection.Syntax.ISyntaxLocalVariable;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System;


    /// <summary>
    /// Represents a collection of <see cref="LocalVariableSymbol"/>.
    /// </summary>
    [DebuggerTypeProxy(typeof(PostSharp.Sdk.Collections.CollectionDebuggerTypeProxy))]
    [DebuggerDisplay("{GetType().Name}, Count={Count}")]
    public sealed class LocalVariableSymbolCollection :
        System.Collections.ObjectModel.Collection<LocalVariableSymbol>,
        IList<ISyntaxLocalVariable>
    {
        /// <summary>
        /// The capacity only presizes the backing List. ToArray depends on this constructor always
        /// passing a List as the inner store.
        /// </summary>
        internal LocalVariableSymbolCollection( int capacity )
            : base( new List<LocalVariableSymbol>( capacity ) )
        {
        }

        /// <summary>
        /// Returns an array containing all items of this collection.
        /// </summary>
        /// <returns>An array of <see cref="LocalVariableSymbol"/>.</returns>
        public LocalVariableSymbol[] ToArray()
        {
            // The cast holds because the constructor always supplies a List. The returned array is
            // a new copy, so later edits to the collection do not change it.
            return ((List<LocalVariableSymbol>) this.Items).ToArray();
        }

        #region ICollection<ISyntaxLocalVariable> Members

            /// <summary>
            /// Yields each symbol lazily through an upcast, reading Items directly rather than
            /// through a copy.
            /// </summary>
            IEnumerator<ISyntaxLocalVariable> IEnumerable<ISyntaxLocalVariable>.GetEnumerator()
            {
                foreach ( LocalVariableSymbol symbol in this.Items )
                    yield return symbol;
            }

            void ICollection<ISyntaxLocalVariable>.Add( ISyntaxLocalVariable item )
            {
                throw new NotSupportedException();
            }
        
            bool ICollection<ISyntaxLocalVariable>.Contains( ISyntaxLocalVariable item )
            {
                // A null argument or another implementation of ISyntaxLocalVariable yields null
                // here and reports false.
                LocalVariableSymbol convertedItem = item as LocalVariableSymbol;
                if ( convertedItem == null )
                    return false;
                else
                    return this.Contains( convertedItem );
            }
        
            void ICollection<ISyntaxLocalVariable>.CopyTo( ISyntaxLocalVariable[] array, int arrayIndex )
            {
                // There is no explicit argument check, so a null or too-short array fails on array
                // access after earlier slots are written.
                for ( int i = 0; i < this.Count; i++ )
                    array[arrayIndex + i] = this[i];
            }
        
            bool ICollection<ISyntaxLocalVariable>.Remove( ISyntaxLocalVariable item )
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Reports read-only for this interface view only, even though the class's own Add and
            /// Insert still accept items.
            /// </summary>
            bool ICollection<ISyntaxLocalVariable>.IsReadOnly
            {
                get { return true; }
            }
        #endregion

        #region IList<ISyntaxLocalVariable> Members

            int IList<ISyntaxLocalVariable>.IndexOf( ISyntaxLocalVariable item )
            {
                // Returns -1 for null or for an item of another type, as List.IndexOf does for a
                // missing item.
                LocalVariableSymbol convertedItem = item as LocalVariableSymbol;
                if ( convertedItem == null )
                    return -1;
                else
                    return this.IndexOf( convertedItem );
            }
        
            void IList<ISyntaxLocalVariable>.Insert( int index, ISyntaxLocalVariable item )
            {
                throw new NotSupportedException();
            }

            ISyntaxLocalVariable IList<ISyntaxLocalVariable>.this[int index]
            {
                get
                {
                    // Reads through the base indexer, so an out-of-range index throws
                    // ArgumentOutOfRangeException.
                    return this[index];
                }
                set
                {
                    throw new NotSupportedException();
                }
            }
        #endregion
    }
 }
