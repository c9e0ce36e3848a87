/*
 * Adds a one-line query to the compiler adapter service telling whether a property has a backing
 * field, derived from GetBackingField returning a non-null field.
 */
using System.Runtime.CompilerServices;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.ObjectModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Symbols;

internal static class BackingFieldExtensions
{
    public static bool HasBackingField( this ICompilerAdapterService service,
        PropertyDeclaration property )
    {
        // Any non-null result counts, whatever kind of field the adapter returns.
        return service.GetBackingField( property ) != null;
    }
}
