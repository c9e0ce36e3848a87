/*
 * Holds an item value with metadata whose keys match ignoring case, so "Key" and "key" name the
 * same entry.
 */
using System;
using System.Collections.Generic;
using Microsoft.Build.Framework;

namespace PostSharp.MSBuild
{
    internal sealed class Item
    {
        public Item(string value = null)
        {
            Value = value;
        }

        public string Value { get; set; }

        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
    }
}
