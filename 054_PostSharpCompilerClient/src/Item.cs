/*
 * Pairs a string value with a metadata dictionary whose keys compare case-insensitively, so "Name"
 * and "name" refer to the same entry.
 */
using System.Collections.Generic;

namespace PostSharp.Compiler.Client
{
    public sealed class Item
    {
        public Item( string value = null )
        {
            this.Value = value;
        }

        public string Value { get; set; }

        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>( System.StringComparer.OrdinalIgnoreCase );
    }
}
