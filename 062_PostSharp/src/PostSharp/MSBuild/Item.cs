/*
 * Pairs a string value with metadata whose keys match case-insensitively, so "Link" and "link"
 * name the same entry.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.MSBuild
{
    internal sealed class Item
    {
        public string Value { get; set;}
            
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);

        public Item( string value = null )
        {
            this.Value = value;
        }
    }
}
