/*
 * Takes a type name and returns it without its namespace prefix or generic arity suffix. For
 * example, "NS.List`1" has its last '.' at index 2 and its '`' at index 7, so Substring(3, 4)
 * returns "List". A name without '.' starts at 0, and a name without '`' runs to its end.
 */
using System;
using PostSharp.Sdk.CodeModel;
using System.Reflection;
using PostSharp.Sdk.Extensibility;
using PostSharp.Extensibility;
using System.Security.Permissions;
using PostSharp.Aspects;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Serialization;
using PostSharp.Sdk.Aspects;
using PostSharp.Sdk.Aspects.Configuration;
using PostSharp.Sdk.CodeModel.Collections;
using System.Runtime.CompilerServices;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.Helpers
{
    [Obfuscation(Exclude = true)]
    internal sealed class TypeNameHelper
    {
        public static string GetShortName(string name)
        {
            int namespaceEndIndex = name.LastIndexOf('.') + 1;
            int genericDecorationIndex = name.LastIndexOf('`');

            if (namespaceEndIndex < 0)
                namespaceEndIndex = 0;

            if (genericDecorationIndex < 0)
                genericDecorationIndex = name.Length;

            return name.Substring(namespaceEndIndex, genericDecorationIndex - namespaceEndIndex);
        }
    }
}
