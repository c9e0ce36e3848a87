using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel.Collections;

/// <summary>
/// Implements memory-allocation optimized methods that manipulate collections.
/// </summary>
public static class CollectionHelper
{
	/// <summary>
	/// Clones elements in a given source collection and adds the cloned elements to a given target collection.
	/// </summary>
	/// <remarks>This method does not clear the target collection before add.</remarks>
	public static void AddRangeClonedTo<T>(this ICollection<T> sourceCollection, IPreAllocatedCollection<T> targetCollection, ModuleDeclaration targetModule) 
		where T : ICloneableModuleElement
	{
		if (sourceCollection == null)
			throw new ArgumentNullException(nameof(sourceCollection));

		if (targetCollection == null)
			throw new ArgumentNullException(nameof(targetCollection));

        // An empty source returns before the target is touched. Each clone is cast through object
        // back to T, so a clone of another type throws InvalidCastException midway, and earlier
        // clones stay in the target.
        if ( sourceCollection.Count == 0 )
            return;

        // Now the collection is assumed to be not empty, so we can allocate the required memory at once
        targetCollection.EnsureCapacity(((ICollection<T>)targetCollection).Count + sourceCollection.Count);

        // Now comes the actual copying
        foreach (T element in sourceCollection)
        {
            ((ICollection<T>)targetCollection).Add((T)(object)element.Clone(targetModule));
        }
    }
}
