using System;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// A name/value pair.
    /// </summary>
    public sealed class LoggingPropertyValue
    {
        /// <summary>
        /// Gets the name of a log property.
        /// </summary>
        public LoggingPropertyName Name { get; }

        /// <summary>
        /// Gets the value of the log property.
        /// </summary>
        public object Value { get; }

        internal object Configuration { get; set; }

        internal LoggingPropertyValue Next { get; }

        internal int Index { get; }



        internal LoggingPropertyValue( LoggingPropertyName name, object value, LoggingPropertyValue previousNode )
        {
            this.Name = name;
            this.Value = value;
            this.Next = previousNode;
            this.Index = previousNode != null ? previousNode.Index + 1 : 0;
        }
    }
}
