using System;

namespace PostSharp.Sdk.CodeModel.Collections;

/// <summary>
/// Grows arrays in place through a ref parameter, so callers must pass the field itself and not a
/// copy.
/// </summary>
internal static class ArrayExtensions
{
    /// <summary>
    /// Ensures the given index is less than the size of an array. If the index of greater or equal to the size of the 
    /// array, the array is enlarged.
    /// </summary>
    /// <param name="array">An array reference.</param>
    /// <param name="index">An index.</param>
    /// <exception cref="IndexOutOfRangeException"><paramref name="index"/> is less than zero.</exception>
    public static T EnsureCapacity<T>( ref T[] array, int index )
    {
        if (array == null)
        {
            // A new array holds only default values, so default(T) is what the slot at index would
            // contain.
            array = new T[GetOptimalCapacity(index)];

            return default(T);
        }

        // Grows only when index falls outside the array; existing elements keep their positions.
        // The value returned is whatever was at index before, which is default(T) in a newly grown
        // slot.
        if (array.Length < index + 1)
        {
            // Index 9 gives 4 * (10 / 2) = 20, and index 0 gives the minimum of 4.
            Array.Resize(ref array, GetOptimalCapacity(index));
        }

        return array[index];
    }

    /// <summary>
    /// If necessary, increases the size of an array in order to make sure a <paramref name="index"/> can be assigned,
    /// and then assigns this index a given <paramref name="value"/>.
    /// </summary>
    /// <param name="array">An array reference.</param>
    /// <param name="index">An index.</param>
    /// <param name="value">A value to assign at position <paramref name="index"/>.</param>
    /// <exception cref="IndexOutOfRangeException"><paramref name="index"/> is less than zero.</exception>
    public static T EnsureCapacityAndSet<T>( ref T[] array, int index, T value )
    {
        // The returned value is the one stored before this assignment.
        var result = EnsureCapacity(ref array, index);
        array[index] = value;
        return result;
    }

    /// <summary>
    /// Chooses an optimal size of the array buffer, greater than or equal to 4 and always a multiple of 4.
    /// </summary>
    private static int GetOptimalCapacity(int index)
        => Math.Max(4, 4 * ((index + 1) / 2));
}
