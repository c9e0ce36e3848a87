/*
 * Holds an ordered list of LocalVariableSymbol objects and also exposes them as a read-only
 * IList<ISyntaxLocalVariable>. The generic interface members forward reads (enumeration, lookup,
 * indexing and copying) to the underlying list. Every mutating member of that interface throws
 * NotSupportedException, so changes go through the base Collection<T> members instead.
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
        /// Backs the collection with a List&lt;T&gt; of the given initial capacity; ToArray depends
        /// on that concrete type for its cast.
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
            // The cast succeeds because the constructor always supplies a
            // List<LocalVariableSymbol> as Items.
            return ((List<LocalVariableSymbol>) this.Items).ToArray();
        }

        #region ICollection<ISyntaxLocalVariable> Members

            IEnumerator<ISyntaxLocalVariable> IEnumerable<ISyntaxLocalVariable>.GetEnumerator()
            {
                // Enumerates the inner list lazily, so changing the collection while this runs
                // makes the List enumerator throw InvalidOperationException.
                foreach ( LocalVariableSymbol symbol in this.Items )
                    yield return symbol;
            }

            void ICollection<ISyntaxLocalVariable>.Add( ISyntaxLocalVariable _0 )
            {
                throw new NotSupportedException();
            }
        
            bool ICollection<ISyntaxLocalVariable>.Contains( ISyntaxLocalVariable _0 )
            {
                // An item of any other ISyntaxLocalVariable implementation cannot be stored here,
                // so it is reported absent without comparing.
                LocalVariableSymbol convertedItem = _0 as LocalVariableSymbol;
                if ( convertedItem == null )
                    return false;
                else
                    return this.Contains( convertedItem );
            }
        
            void ICollection<ISyntaxLocalVariable>.CopyTo( ISyntaxLocalVariable[] _0, int _1 )
            {
                // Copies in index order from destination offset _1; with three items and _1 = 2,
                // slots 2, 3 and 4 are written.
                for ( int i = 0; i < this.Count; i++ )
                    _0[_1 + i] = this[i];
            }
        
            bool ICollection<ISyntaxLocalVariable>.Remove( ISyntaxLocalVariable _0 )
            {
                throw new NotSupportedException();
            }

            bool ICollection<ISyntaxLocalVariable>.IsReadOnly
            {
                // Reports read-only to interface consumers, although the base Collection<T>
                // members still allow changes.
                get { return true; }
            }
        #endregion

        #region IList<ISyntaxLocalVariable> Members

            int IList<ISyntaxLocalVariable>.IndexOf( ISyntaxLocalVariable _0 )
            {
                // Uses the same conversion as Contains, so other implementations yield -1.
                LocalVariableSymbol convertedItem = _0 as LocalVariableSymbol;
                if ( convertedItem == null )
                    return -1;
                else
                    return this.IndexOf( convertedItem );
            }
        
            void IList<ISyntaxLocalVariable>.Insert( int _0, ISyntaxLocalVariable _1 )
            {
                throw new NotSupportedException();
            }

            ISyntaxLocalVariable IList<ISyntaxLocalVariable>.this[int _0]
            {
                get
                {
                    return this[_0];
                }
                set
                {
                    // Writes through the interface indexer are rejected; the typed indexer
                    // inherited from Collection<T> still accepts them.
                    throw new NotSupportedException();
                }
            }
        #endregion
    }
 }
