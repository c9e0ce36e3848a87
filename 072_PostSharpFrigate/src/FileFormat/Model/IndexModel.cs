/*
 * Represents a named index stored as a header record, which holds an entry count and a reference
 * to the first entry of a chain. Enumeration starts at that first entry and follows each entry's
 * NextEntry reference until it reaches a null address. The number of items produced therefore
 * depends on the chain, while Count reads the stored EntryCount.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using System;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Frigate.FileFormat.Model
{
    public class IndexModel : IModel, IReadOnlyCollection<IndexEntryModel>, IEquatable<IndexModel>
    {
        private readonly RecordAddress<IndexRecord> address;

        internal IndexModel( RecordAddress<IndexRecord> address )
            => this.address = address;

        public bool IsNull => this.address.IsNull;

        public unsafe int Count => this.address.Value->EntryCount;

        public unsafe StringModel Name => this.address.Page.GetRecordAddress( this.address.Value->IndexName ).ToModel();

        public unsafe Enumerator GetEnumerator() => new Enumerator( this.address.Page.GetRecordAddress( this.address.Value->FirstEntry ) );

        IEnumerator<IndexEntryModel> IEnumerable<IndexEntryModel>.GetEnumerator() => this.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        /// <summary>
        /// Two models are equal when they wrap the same record address, not when their contents
        /// match.
        /// </summary>
        public bool Equals( IndexModel other ) => this.address == other.address;

        RecordAddress IModel.Address => this.address;

        public struct Enumerator : IEnumerator<IndexEntryModel>
        {
            private int position;
            private RecordAddress<IndexEntryRecord> firstNode;
            private RecordAddress<IndexEntryRecord> currentNode;

            public IndexEntryModel Current => this.currentNode.ToModel();

            object IEnumerator.Current => this.Current;

            internal unsafe Enumerator( RecordAddress<IndexEntryRecord> firstNode )
            {
                this.firstNode = firstNode;
                this.currentNode = default;
                this.position = -1;
            }

            public void Dispose()
            {
            }

            public unsafe bool MoveNext()
            {
                // The first call lands on the first entry, and later calls follow NextEntry. With
                // entries A then B, the calls return true at A, true at B, then false once the
                // reference after B resolves to a null address.
                if ( this.position == -1 )
                {
                    this.currentNode = this.firstNode;
                }
                else
                {
                    this.currentNode = this.currentNode.Page.GetRecordAddress( this.currentNode.Value->NextEntry );
                }

                this.position++;

                return !this.currentNode.IsNull;
            }

            public void Reset()
            {
                // Leaving currentNode as it is works because the next MoveNext sees position -1
                // and reloads firstNode.
                this.position = -1;
            }
        }
    }
}
