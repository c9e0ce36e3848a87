/*
 * Decides whether a field's new value equals its current one: value equality for value types,
 * reference identity for everything else.
 */
using System.Collections.Generic;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
    internal static class FieldValueComparer
    {
        public static bool AreEqual<T>(bool isValueType, T currentValue, T newValue)
        {
            if (isValueType)
            {
                return EqualityComparer<T>.Default.Equals(currentValue, newValue);
            }
            else
            {
                // Casting both sides to object forces a reference comparison, so distinct but
                // equal instances, such as two equal strings, count as different.
                return (object)currentValue == (object)newValue;
            }
        }
    }
}
