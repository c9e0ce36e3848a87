using System.Collections.Generic;

namespace PostSharp.Patterns.Common.Utilities
{
    /// <summary>
    /// Compares the old and the new value of a location, as the code woven by the logging plug-in (116) does before it
    /// logs a change: values of value types by their equality, references by identity.
    /// </summary>
    public static class FieldValueComparer
    {
        /// <summary>
        /// Compares two values of a type that is known at build time to be a value type (<paramref name="isValueType"/>)
        /// or a reference type.
        /// </summary>
        public static bool AreEqual<T>( bool isValueType, T currentValue, T newValue )
        {
            if ( isValueType )
            {
                return EqualityComparer<T>.Default.Equals( currentValue, newValue );
            }
            else
            {
                return (object) currentValue == (object) newValue;
            }
        }

        /// <summary>
        /// Compares two values of a type (a generic parameter) that is a value type or not only at run time.
        /// </summary>
        public static bool AreEqual<T>( T currentValue, T newValue ) => AreEqual( typeof(T).IsValueType, currentValue, newValue );
    }
}
