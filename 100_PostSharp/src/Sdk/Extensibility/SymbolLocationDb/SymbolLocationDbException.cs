/*
 * Exception thrown when the symbol location database has a bad header or lacks a requested entry.
 * The private serialization constructor pairs with [Serializable] so the exception can be
 * serialized.
 */
using System;
using System.Runtime.Serialization;

namespace PostSharp.Sdk.Extensibility.SymbolLocationDb
{
    [Serializable]
    public sealed class SymbolLocationDbException : Exception
    {
        public SymbolLocationDbException() { }

        public SymbolLocationDbException( string message ) : base( message ) { }

        public SymbolLocationDbException( string message, Exception inner ) : base( message, inner ) { }

        private SymbolLocationDbException( SerializationInfo info, StreamingContext context ) : base( info, context ) { }
    }
}
