/*
 * Adds an emptiness check for read-only collections that treats a null reference as empty.
 */
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections;

internal static class CollectionExtensions
{
    public static bool IsNullOrEmpty<T>( this IReadOnlyCollection<T> collection ) 
        => collection == null || collection.Count == 0;
}
