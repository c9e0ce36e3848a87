using System;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// Base class for type adapter factories.
    /// </summary>
    public abstract class TypeAdapterFactory
    {
        /// <summary>
        /// Creates the type adapter for a given type.
        /// </summary>
        /// <param name="type">The adapted type.</param>
        /// <returns>The type adapter.</returns>
        public abstract TypeAdapter CreateTypeAdapter( Type type );
    }
}
