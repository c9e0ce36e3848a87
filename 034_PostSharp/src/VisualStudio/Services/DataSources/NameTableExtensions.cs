/*
 * Interns strings into an XmlNameTable while letting null through: a single string comes back as
 * the table's shared instance, and a list is copied into a new array of interned strings.
 */
using System.Collections.Generic;
using System.Xml;

namespace PostSharp.VisualStudio.Services.DataSources
{
    internal static class NameTableExtensions
    {
        public static string AddSafe(this NameTable nameTable, string value)
        {
            if (value == null)
            {
                return null;
            }
            else
            {
                return nameTable.Add(value);
            }
        }

        /// <summary>
        /// Returns null for a null list. Otherwise builds an array with the same length and order,
        /// interning each element through the single-string overload, so null elements stay null
        /// instead of reaching NameTable.Add.
        /// </summary>
        public static string[] AddSafe(this NameTable nameTable, IList<string> value )
        {
            if (value == null)
            {
                return null;
            }
            else
            {
                var a = new string[value.Count];
                for (var i = 0; i < a.Length; i++)
                {
                    a[i] = nameTable.AddSafe(value[i]);
                }

                return a;
            }
        }
    }
}
