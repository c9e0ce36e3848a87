/*
 * Base for factories that build a TypeAdapter for a given type.
 */
using System;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    public abstract class TypeAdapterFactory
    {
        public abstract TypeAdapter CreateTypeAdapter(Type type);
    }
}
