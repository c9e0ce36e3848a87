/*
 * Exception raised for metadata emission errors, with the usual three constructors plus the
 * private serialization constructor a [Serializable] exception needs to be rebuilt.
 */
using System;
using System.Runtime.Serialization;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    [Serializable]
    public sealed class MetadataEmitterException : Exception
    {
        public MetadataEmitterException() { }

        public MetadataEmitterException(string message) : base(message) { }

        public MetadataEmitterException(string message, Exception inner) : base(message, inner) { }

        private MetadataEmitterException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
