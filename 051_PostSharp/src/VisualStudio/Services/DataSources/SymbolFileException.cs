/*
 * Declares a serializable exception type with the four usual Exception constructors, all passing
 * their arguments straight to the base class; the protected one restores instances during
 * deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace PostSharp.VisualStudio.Services.DataSources
{
    [Serializable]
    internal class SymbolFileException : Exception
    {
        public SymbolFileException()
        {
        }

        public SymbolFileException( string message )
            : base( message )
        {
        }

        public SymbolFileException( string message, Exception inner )
            : base( message, inner )
        {
        }

        protected SymbolFileException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }
    }
}
