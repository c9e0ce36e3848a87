/*
 * Holds a string value plus metadata whose keys compare case-insensitively, so "Culture" and
 * "culture" are one entry.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Compiler.Client
{
	public sealed class Item
	{

		public Item(string value = null)
		{
			this.Value = value;
		}

		public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public string Value { get; set; }
	}
}
