/*
 * Doubly linked list with head and tail sentinels whose enumerator tolerates changes made during
 * enumeration. Remove unlinks a node but leaves that node's own Next and Prev in place and marks
 * it Removed, so an enumerator standing on it can still step forward, skipping removed nodes.
 * Items added at the end during enumeration are reached. Clear instead increments an epoch
 * counter, which makes every enumerator created before the call stop at its next MoveNext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace PostSharp.Patterns.Model
{
    [DebuggerTypeProxy( typeof(RecursionFriendlyLinkedList<>.DebugView) )]
    internal class RecursionFriendlyLinkedList<TData> : IEnumerable<RecursionFriendlyLinkedListNode<TData>>
    {
        /// <summary>
        /// Debugger display that lists the values of the nodes linked between the sentinels.
        /// </summary>
        private class DebugView
        {
            private RecursionFriendlyLinkedList<TData> list;

            public DebugView( RecursionFriendlyLinkedList<TData> list)
            {
                this.list = list;
            }

            [DebuggerBrowsable( DebuggerBrowsableState.RootHidden )]
            public TData[] Items
            {
                get
                {
                    return this.GetData().ToArray();
                }
            }

            IEnumerable<TData> GetData()
            {
                var item = this.list.head.Next;
                while ( ! item.HeadOrTail )
                {
                    if ( ! item.Removed )
                    {
                        yield return item.Value;
                    }
                    
                    item = item.Next;
                }
            }
        }

        /// <summary>
        /// Struct enumerator returned by GetEnumerator, so foreach over the list itself does not
        /// allocate an enumerator object. It starts on the head sentinel and records the epoch at
        /// creation or at Reset.
        /// </summary>
        public struct NodeEnumerator : IEnumerator<RecursionFriendlyLinkedListNode<TData>>
        {
            private int epoch;
            private readonly RecursionFriendlyLinkedList<TData> list;
            private RecursionFriendlyLinkedListNode<TData> current;

            public NodeEnumerator(RecursionFriendlyLinkedList<TData> list) 
            {
                this.list = list;
                current = this.list.head;
                epoch = this.list.epoch;
            }

            /// <summary>
            /// Sentinels are reported as null here, whereas the non-generic Current below returns
            /// the raw node, sentinels included.
            /// </summary>
            public RecursionFriendlyLinkedListNode<TData> Current { get { return this.current.HeadOrTail ? null : this.current; } }

            object IEnumerator.Current { get { return this.current; } }

            public void Dispose() { }

            public bool MoveNext()
            {
                // A Clear since creation or Reset invalidates the walk, so the enumerator parks on
                // the tail and ends.
                if ( this.list.epoch != this.epoch )
                {
                    this.current = this.list.tail;
                    return false;
                }

                // Only the tail sentinel has no Next, so an enumerator that has already reached
                // the end keeps returning false.
                if (current.Next == null)
                {
                    return false;
                }

                var tail = list.tail;
                var next = current.Next;
                // Skips nodes removed after the enumerator reached them. Example: standing on B in
                // A,B,C, Remove(B) leaves B.Next pointing at C, so the next step yields C; if C
                // was also removed, its Next still leads on toward the tail.
                while ( next.Removed && !ReferenceEquals( next, tail ) ) 
                {
                    next = next.Next;
                }

                if ( !ReferenceEquals( next, tail ) )
                {
                    current = next;
                    return true;
                }
                else
                {
                    current = tail;
                    return false;
                }
            }

            public void Reset()
            {
                this.current = this.list.head;
                this.epoch = this.list.epoch;
            }
        }

        /// <summary>
        /// Changed only by Clear; Add and Remove leave it as is.
        /// </summary>
        private int epoch;
        private int count;
        private readonly RecursionFriendlyLinkedListNode<TData> head;
        private readonly RecursionFriendlyLinkedListNode<TData> tail;

        public int Count { get { return count; } }

        public RecursionFriendlyLinkedList()
        {
            count = 0;
            epoch = 0;
            head = new RecursionFriendlyLinkedListNode<TData>(default(TData)) { HeadOrTail = true };
            tail = new RecursionFriendlyLinkedListNode<TData>(default(TData)) { HeadOrTail = true };
            head.Next = tail;
            tail.Prev = head;
        }

        public RecursionFriendlyLinkedList( IEnumerable<TData> initialData ) : this()
        {
            foreach ( var item in initialData )
            {
                this.Add( item );
            }
        }

        public RecursionFriendlyLinkedList( params TData[] initialData ) : this()
        {
            foreach ( var item in initialData )
            {
                this.Add( item );
            }
        }

        public RecursionFriendlyLinkedList( IList<TData> initialData ) : this()
        {
            foreach ( var item in initialData )
            {
                this.Add( item );
            }
        }


        /// <summary>
        /// Links the new node just before the tail sentinel, so a live enumerator that has not yet
        /// reached the end will also visit it.
        /// </summary>
        public void Add( TData data )
        {
            RecursionFriendlyLinkedListNode<TData> node = new RecursionFriendlyLinkedListNode<TData>(data);
            node.Prev = tail.Prev;
            node.Next = tail;
            tail.Prev.Next = node;
            tail.Prev = node;
            ++count;
        }

        /// <summary>
        /// Expects a node that is still linked in this list. The node keeps its own Next and Prev,
        /// which lets enumerators positioned on it continue.
        /// </summary>
        public void Remove( RecursionFriendlyLinkedListNode<TData> node )
        {
            node.Removed = true;
            node.Prev.Next = node.Next;
            node.Next.Prev = node.Prev;
            --count;
        }

        /// <summary>
        /// Nodes are not marked Removed. Instead, the epoch change stops every existing enumerator,
        /// so none of them walks the detached chain.
        /// </summary>
        public void Clear()
        {
            ++this.epoch;
            this.count = 0;
            this.head.Next = this.tail;
            this.tail.Prev = this.head;
        }

        public void CopyTo( TData[] array, int arrayIndex )
        {
            if ( array == null )
            {
                throw new ArgumentNullException( nameof(array) );
            }

            // arrayIndex must lie inside the array, and the space from it to the end of the array
            // must hold count items.
            if ( arrayIndex < 0 || arrayIndex >= array.Length )
            {
                throw new ArgumentOutOfRangeException( nameof(arrayIndex) );
            }

            if ( array.Length - arrayIndex < this.count )
            {
                throw new ArgumentException( "The array size is insufficient." );
            }

            var current = this.head.Next;
            var i = 0;
            while ( current != this.tail )
            {
                array[arrayIndex + i] = current.Value;
                current = current.Next;
                i++;
            }
        }

        public NodeEnumerator GetEnumerator()
        {
            return new NodeEnumerator( this );
        }

        IEnumerator<RecursionFriendlyLinkedListNode<TData>> IEnumerable<RecursionFriendlyLinkedListNode<TData>>.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    internal class RecursionFriendlyLinkedListNode<TData>
    {
        public TData Value { get; private set; }
        public bool Removed { get; set; }
        public bool HeadOrTail { get; set; }
        public RecursionFriendlyLinkedListNode<TData> Next { get; set; }
        public RecursionFriendlyLinkedListNode<TData> Prev { get; set; }

        internal RecursionFriendlyLinkedListNode(TData value)
        {
            Value = value;
        }
    }
}
