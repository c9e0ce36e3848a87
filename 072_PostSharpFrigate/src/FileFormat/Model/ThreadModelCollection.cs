/*
 * Lists the threads of a process by walking a chain of thread list node records, starting at the
 * process record's FirstThread. Each node references a separate thread record, which Current
 * resolves into a ThreadModel. Count is taken from the process record's stored ThreadCount rather
 * than by walking the chain.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Frigate.FileFormat.Model
{
    public sealed class ThreadModelCollection : IReadOnlyCollection<ThreadModel>
    {
        private readonly ProcessModel process;

        public ThreadModelCollection( ProcessModel process )
        {
            this.process = process;
        }

        public unsafe int Count => this.process.Address.Value->ThreadCount;


        public unsafe IEnumerator<ThreadModel> GetEnumerator() => new Enumerator( this.process.Address.Page.GetRecordAddress( this.process.Address.Value->FirstThread ) );

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public struct Enumerator : IEnumerator<ThreadModel>
        {
            private int position;
            private RecordAddress<ThreadListNodeRecord> firstNode;
            private RecordAddress<ThreadListNodeRecord> currentNode;

            /// <summary>
            /// Resolves the node's Thread reference on the node's page. It is valid only after
            /// MoveNext has returned true.
            /// </summary>
            public unsafe ThreadModel Current => this.currentNode.Page.GetRecordAddress( this.currentNode.Value->Thread ).ToModel();

            object IEnumerator.Current => this.Current;

            internal unsafe Enumerator( RecordAddress<ThreadListNodeRecord> firstNode )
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
                // With nodes N1 and N2, the calls return true at N1, true at N2, then false when
                // N2's NextNode resolves to a null address.
                if ( this.position == -1 )
                {
                    this.currentNode = this.firstNode;
                }
                else
                {
                    this.currentNode = this.currentNode.Page.GetRecordAddress( this.currentNode.Value->NextNode );
                }

                this.position++;

                return !this.currentNode.IsNull;
            }

            public void Reset()
            {
                // The next MoveNext sees position -1 and starts again from firstNode.
                this.position = -1;
            }
        }
    }
}
