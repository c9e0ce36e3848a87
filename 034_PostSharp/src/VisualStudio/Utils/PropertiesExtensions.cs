/*
 * Helpers for DTE Properties collections and for splitting comma-separated property text.
 */
using PostSharp.Patterns.Contracts;
using EnvDTE;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Utils
{
    static class PropertiesExtensions
    {
        /// <summary>
        /// Lazy: pieces are trimmed and blanks dropped, so "a, ,b,,c " gives "a", "b", "c".
        /// </summary>
        public static IEnumerable<String> GetSeparatedList(String str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return Enumerable.Empty<string>();
            }

            return str.Split(new[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                      .Select(s => s.Trim())
                      .Where(s => s.Length > 0);
        }

        /// <summary>
        /// Null when properties is null or the item is null.
        /// </summary>
        public static object GetItem(this Properties properties, [Required] object index)
        {
            return properties?.Item(index)?.Value;
        }
    }
}
