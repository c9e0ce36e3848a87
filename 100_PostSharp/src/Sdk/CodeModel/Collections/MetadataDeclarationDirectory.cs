/*
 * Maps metadata declarations to values by keeping one lazily created array per metadata table,
 * indexed by the row number in each declaration's token. Reads and writes both split the token
 * into its table index and row index. The first write into a table allocates that table's array,
 * sized from the module's table size for the token type. A slot holding null counts as empty, so
 * lookups, removal and enumeration all treat a null value as an absent key. Several dictionary
 * members throw NotSupportedException instead of working.
 */
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Collections;
using System;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections
{
    public sealed class MetadataDeclarationDirectory<T> : IDictionary<MetadataDeclaration, T>
    {
        readonly ModuleDeclaration module;
        /// <summary>
        /// One slot per metadata table index; a slot stays null until some value is first written
        /// to that table.
        /// </summary>
        readonly ExtensibleArray<T>[] tables;
        public MetadataDeclarationDirectory(ModuleDeclaration module)
        {
            this.module = module;
            // A token whose TableIndex is 56 or more falls outside this array, and any lookup on
            // it throws IndexOutOfRangeException.
            this.tables = new ExtensibleArray<T>[56];
        }

        void IDictionary<MetadataDeclaration, T>.Add(MetadataDeclaration key, T value)
        {
            throw new NotSupportedException();
        }

        public bool ContainsKey(MetadataDeclaration key)
        {
            // Storing null under a key therefore makes it look absent here, the same as removing
            // it.
            return !IsDefault(this[key]);
        }

        ICollection<MetadataDeclaration> IDictionary<MetadataDeclaration, T>.Keys
        {
            get { throw new NotSupportedException(); }
        }

        public bool Remove(MetadataDeclaration key)
        {
            int tableIndex = key.MetadataToken.TableIndex;
            int tokenIndex = key.MetadataToken.Index;

            ExtensibleArray<T> table = this.tables[tableIndex];
            if (table == null)
                return false;

            if (!IsDefault(table[tokenIndex]))
            {
                // The slot is reset to default rather than removed, so the table array keeps its
                // size.
                table[tokenIndex] = default(T);
                return true;
            }
            else
            {
                return false;
            }
        }

        bool IDictionary<MetadataDeclaration, T>.TryGetValue(MetadataDeclaration key, out T value)
        {
            // An absent key comes back as default(T) and reports false, as ContainsKey does.
            value = this[key];
            return !IsDefault(value);
        }

        ICollection<T> IDictionary<MetadataDeclaration, T>.Values
        {
            get { throw new NotSupportedException(); }
        }


        public T this[MetadataDeclaration key]
        {
            get
            {
                return this.GetValue(key.MetadataToken);
            }
            set
            {
                this.SetValue(key.MetadataToken, value);
            }
        }

        T GetValue(MetadataToken token)
        {
            int tokenIndex = token.Index;
            int tableIndex = token.TableIndex;

            ExtensibleArray<T> table = this.tables[tableIndex];
            if (table == null)
                return default(T);

            return table[tokenIndex];
        }

        void SetValue(MetadataToken token, T value)
        {
            int tableIndex = token.TableIndex;
            int tokenIndex = token.Index;

            ExtensibleArray<T> table = this.tables[tableIndex];
            if (table == null)
            {
                lock (this)
                {
                    // The slot is read again under the lock so that two threads racing on the
                    // first write share one array and neither loses the other's value.
                    table = this.tables[tableIndex];
                    if (table == null)
                    {
                        // The initial length comes from the module's size for this token type, so
                        // the row index is expected to fit that table.
                        table = new ExtensibleArray<T>(this.module.Tables.GetTableSize(token.TokenType));
                        this.tables[tableIndex] = table;
                    }
                }
            }

            table[tokenIndex] = value;
        }

        void ICollection<KeyValuePair<MetadataDeclaration, T>>.Add(KeyValuePair<MetadataDeclaration, T> item)
        {
            // Unlike the IDictionary Add, which throws, this overwrites any existing value for the
            // key.
            this[item.Key] = item.Value;

        }

        public void Clear()
        {
            for (int i = 0; i < this.tables.Length; i++)
            {
                // Every table array is dropped, and the next write to a table allocates a fresh
                // one.
                this.tables[i] = null;
            }
        }

        bool ICollection<KeyValuePair<MetadataDeclaration, T>>.Contains(KeyValuePair<MetadataDeclaration, T> item)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(KeyValuePair<MetadataDeclaration, T>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        public int Count
        {
            // No count is kept, so callers must enumerate to find how many entries exist.
            get { throw new NotSupportedException(); }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(KeyValuePair<MetadataDeclaration, T> item)
        {
            T existingValue = this[item.Key];
            // The pair is removed only when a value is present and is the very same object as
            // item.Value, checked by reference rather than through an Equals override.
            return !IsDefault(existingValue)
                   && Equals(existingValue, item.Value)
                   && Remove(item.Key);
        }

        public IEnumerator<KeyValuePair<MetadataDeclaration, T>> GetEnumerator()
        {
            for (int i = 0; i < this.tables.Length; ++i)
            {
                ExtensibleArray<T> table = this.tables[i];
                if (table != null)
                {
                    // The array position doubles as the table ordinal, which with the row index
                    // from pair.Key rebuilds the token.
                    MetadataTableOrdinal tokenType = (MetadataTableOrdinal)i;
                    foreach (KeyValuePair<int, T> pair in table)
                    {
                        // The declaration is looked up again from the module rather than stored,
                        // so each entry yields whatever the module returns for that token.
                        MetadataDeclaration declaration = this.module.Tables.GetDeclaration(MetadataToken.CreateFromIndex(tokenType, pair.Key));
                        yield return new KeyValuePair<MetadataDeclaration, T>(declaration, pair.Value);
                    }
                }
            }
        }

        static bool IsDefault(T value)
        {
            // Null is the empty marker used throughout: a stored null is never reported as
            // present.
            return object.Equals(value, null);
        }

        static bool Equals(T left, T right)
        {
            // Comparison is by object reference, so two equal but distinct instances do not match.
            return (object)left == (object)right;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            // Only the generic enumerator walks the entries; enumerating through the non-generic
            // IEnumerable throws.
            throw new NotSupportedException();
        }
    }

}
