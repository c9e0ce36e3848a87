using System;
using System.Collections.Generic;

namespace PostSharp.Compiler.Client
{
    /// <summary>
    /// Represents a build item made of a value and a set of metadata.
    /// </summary>
    public sealed class Item
    {
        /// <summary>
        /// Creates a new <see cref="Item"/>.
        /// </summary>
        /// <param name="value">Item value or item specification.</param>
        public Item( string value = null )
        {
            // Value may stay null when no argument is given. Metadata keys compare without regard
            // to case, so "Link" and "link" address the same entry.
            this.Value = value;
        }

        /// <summary>
        /// Wraps the <b>ItemSpec</b> property of MSBuild items.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// Gets the set of metadata attached to this item.
        /// </summary>
        public IDictionary<string, string> Metadata { get; } = new Dictionary< string, string >( StringComparer.OrdinalIgnoreCase );
    }
}
