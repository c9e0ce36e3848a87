/*
 * Defines an exception type with the standard message and inner-exception constructors, marked
 * immutable and serializable so instances can be serialized with their message and inner
 * exception.
 */
using System;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Immutable]
    [Serializable]
    class SymbolFileException : Exception
    {
        public SymbolFileException()
        {
        }

        public SymbolFileException( string message ) : base( message )
        {
        }

        public SymbolFileException( string message, Exception inner ) : base( message, inner )
        {
        }

        /// <summary>
        /// Exception implements ISerializable, so the runtime calls a constructor with this
        /// signature when deserializing; without it, deserialization fails.
        /// </summary>
        protected SymbolFileException( System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context ) : base( info, context )
        {
        }
    }
}
