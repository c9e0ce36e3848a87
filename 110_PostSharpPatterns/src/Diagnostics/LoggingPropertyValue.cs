using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// A property of a logging context, e.g. the ID of a network request. Logging properties
    /// are implemented as immutable linked lists. The properties of a node includes not
    /// only node's properties but also all preceding nodes' properties.
    /// </summary>
    public sealed class LoggingPropertyValue
    {
        /// <summary>
        /// Gets the name of the current <see cref="LoggingPropertyValue"/>.
        /// </summary>
        public LoggingPropertyName Name { get; }

        /// <summary>
        /// Gets the value of the current <see cref="LoggingPropertyValue"/>.
        /// </summary>
        public object Value { get; }

        internal object Configuration { get; set; }

        internal LoggingPropertyValue Next { get; }

        internal int Index { get; }

        internal LoggingPropertyValue(LoggingPropertyName name, object value, LoggingPropertyValue previousNode)
        {
            this.Name = name;
            this.Value = value;
            this.Next = previousNode;
            this.Index = previousNode?.Index + 1 ?? 0;
        }
    }

    /// <summary>
    /// Represents a collection of <see cref="LoggingPropertyValue"/>.
    /// </summary>
    public struct LoggingPropertyValueCollection : IReadOnlyCollection<LoggingPropertyValue>
    {
        internal LoggingPropertyValue First { get; }

        private LoggingPropertyValueCollection(LoggingPropertyValue first)
        {
            this.First = first;
        }

        /// <summary>
        /// Gets the number of values in the current collection.
        /// </summary>
        public int Count => First != null ? First.Index + 1 : 0;

        /// <summary>
        /// Gets the value of a specific property, identified by its name.
        /// </summary>
        /// <param name="name">
        /// The name of the property.
        /// </param>
        /// <returns>
        /// The value of the property identified by <paramref name="name"/>
        /// or <c>null</c> if the collection does not contain such a property.
        /// </returns>
        public LoggingPropertyValue this[LoggingPropertyName name]
        {
            get
            {
                for (var currentNode = First; currentNode != null; currentNode = currentNode.Next)
                    if (currentNode.Name == name)
                        return currentNode;

                return null;
            }
        }


        internal LoggingPropertyValueCollection Add(LoggingPropertyName name, object value)
        {
            LoggingPropertyValue newNode = new LoggingPropertyValue(name, value, First);
            return new LoggingPropertyValueCollection(newNode);
        }

        IEnumerator<LoggingPropertyValue> IEnumerable<LoggingPropertyValue>.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        /// <summary>
        /// Returns an enumerator that enumerates all properties in the current
        /// <see cref="LoggingPropertyValueCollection"/>.
        /// </summary>
        /// <returns>
        /// An instance of <see cref="Enumerator"/>.
        /// </returns>
        public Enumerator GetEnumerator()
        {
            return new Enumerator(this.First);
        }

        /// <summary>
        /// Enumerator of the <see cref="LoggingPropertyValueCollection"/>.
        /// </summary>
        public struct Enumerator : IEnumerator<LoggingPropertyValue>
        {
            private LoggingPropertyValue first;
            private LoggingPropertyValue current;

            /// <summary>
            /// Initializes a new <see cref="Enumerator"/>.
            /// </summary>
            public Enumerator(LoggingPropertyValue first)
            {
                this.first = first;
                this.current = null;
            }

            /// <summary>
            /// Gets the current <see cref="LoggingPropertyValue"/>.
            /// </summary>
            public LoggingPropertyValue Current => this.current;

            object System.Collections.IEnumerator.Current => this.Current;

            /// <summary>
            /// Ignored.
            /// </summary>
            public void Dispose()
            {
            }

            /// <summary>
            /// Moves to the next node.
            /// </summary>
            /// <returns>
            /// <c>true</c> when a node is available, <c>false</c> when the enumeration is complete.
            /// </returns>
            public bool MoveNext()
            {
                if (this.current == null)
                    this.current = this.first;
                else
                    this.current = this.current.Next;

                return this.current != null;
            }

            /// <summary>
            /// Restarts the enumeration.
            /// </summary>
            public void Reset()
            {
                this.current = null;
            }
        }
    }
}
