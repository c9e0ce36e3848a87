/*
 * Two abstract bases adapt strongly typed serializer methods to ISerializer. Classes are
 * two-phase: the object is created first and its fields are set later, through the ref-taking
 * interface method, which forwards to the abstract one. Structs are one-phase: CreateInstance
 * returns the boxed result of DeserializeObject, the field phase does nothing, and only
 * constructor arguments are written. Both pass values through Convert unchanged.
 */
using System;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Base class of the serializers of classes (two-phase: <see cref="CreateInstance"/>, then
    /// <see cref="DeserializeFields"/>).
    /// </summary>
    public abstract class ReferenceTypeSerializer : ISerializer
    {
        public abstract object CreateInstance( Type type, IArgumentsReader constructorArguments );

        public abstract void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments );

        public abstract void DeserializeFields( object obj, IArgumentsReader initializationArguments );

        bool ISerializer.IsTwoPhase => true;

        void ISerializer.DeserializeFields( ref object obj, IArgumentsReader initializationArguments )
        {
            // The reference is never replaced, so the object from CreateInstance stays the one
            // that other objects already point to.
            this.DeserializeFields( obj, initializationArguments );
        }

        object ISerializer.Convert( object value, Type targetType ) => value;
    }

    /// <summary>
    /// Base class of the serializers of structs (one phase: the value is read whole by
    /// <see cref="DeserializeObject"/>).
    /// </summary>
    public abstract class ValueTypeSerializer<T> : ISerializer
        where T : struct
    {
        public abstract void SerializeObject( T value, IArgumentsWriter constructorArguments );

        public abstract T DeserializeObject( IArgumentsReader constructorArguments );

        bool ISerializer.IsTwoPhase => false;

        /// <summary>
        /// The boxed struct returned here is final; no field phase follows it.
        /// </summary>
        object ISerializer.CreateInstance( Type type, IArgumentsReader constructorArguments ) => this.DeserializeObject( constructorArguments );

        void ISerializer.DeserializeFields( ref object obj, IArgumentsReader initializationArguments )
        {
        }

        void ISerializer.SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
            // The cast unboxes; initialization arguments are ignored, so a struct's whole state
            // must go into constructorArguments.
            this.SerializeObject( (T) obj, constructorArguments );
        }

        object ISerializer.Convert( object value, Type targetType ) => value;
    }
}
