/*
 * Interns strings in an XML NameTable while tolerating null. A null string or list gives null, and
 * otherwise each string is replaced by the table's shared instance.
 */
using System.Collections.Generic;
using System.Xml;

namespace PostSharp.VisualStudio.Services.DataSources;

internal static class NameTableExtensions
{
    public static string? AddSafe(this NameTable nameTable, string? value)
    {
        if (value == null)
            return null;

        return nameTable.Add(value);
    }

    /// <summary>
    /// Null elements stay null, and the array keeps the list's length and order.
    /// </summary>
    public static string[]? AddSafe(this NameTable nameTable, IList<string>? value)
    {
        if (value == null)
            return null;

        var result = new string[value.Count];
        for (int i = 0; i < result.Length; i++)
            result[i] = nameTable.AddSafe(value[i]);

        return result;
    }
}
