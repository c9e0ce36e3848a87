/*
 * Small helpers for parsing comma-separated settings and for reading EnvDTE property values
 * without exceptions when the collection or property is null.
 */
using EnvDTE;

using PostSharp.Patterns.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Utils
{
    internal static class PropertiesExtensions
    {
        public static IEnumerable<string> GetSeparatedList (string str)
        {
            if (string.IsNullOrWhiteSpace (str))
            {
                return Enumerable.Empty<string> ();
            }

            // Entries are trimmed and blank ones dropped, so " a, ,b " yields "a" and "b"; the
            // sequence is evaluated lazily.
            return str.Split (new string [] { "," }, StringSplitOptions.RemoveEmptyEntries)
                .Select (s => s.Trim ())
                .Where (s => s.Length > 0);
        }

        /// <summary>
        /// Returns null for a null collection or a null property; the [Required] contract rejects a
        /// null index.
        /// </summary>
        public static object GetItem(this Properties properties, [Required]object index)
        {

         
            Property property = properties?.Item(index);
            return property?.Value;
        }
        
    }
}
