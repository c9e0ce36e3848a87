/*
 * Adapts exception reporting so that a DebuggingServerException reports the server-side type name,
 * stack trace and serialized form it carries, while every other exception is delegated to a
 * standard ExceptionPackagerExceptionAdapter. Each of the three methods makes the same type test,
 * so a wrapper is always described by the remote exception rather than by itself.
 */
using System;
using System.Xml;
using PostSharp.Sdk.User;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Debugging.Client
{
    [Immutable]
    internal sealed class DebuggingServerExceptionAdapter : IExceptionAdapter
    {
        [Reference]
        private readonly ExceptionPackagerExceptionAdapter standardAdapter = new ExceptionPackagerExceptionAdapter();

        public string GetTypeFullName( Exception ex )
        {
            if ( ex is DebuggingServerException debuggingServerException )
            {
                return debuggingServerException.OriginalTypeFullName;
            }
            else
            {
                return this.standardAdapter.GetTypeFullName( ex );
            }
        }

        public string GetStackTrace( Exception ex )
        {
            if ( ex is DebuggingServerException debuggingServerException )
            {
                return debuggingServerException.OriginalStackTrace;
            }
            else
            {
                return this.standardAdapter.GetStackTrace( ex );
            }
        }

        public void WriteException( XmlWriter writer, Exception ex )
        {
            if ( ex is DebuggingServerException debuggingServerException )
            {
                // WriteRaw does not escape its input, so the serialized description must already
                // be well-formed XML or the writer's output will be malformed.
                writer.WriteRaw( debuggingServerException.SerializedException );
            }
            else
            {
                this.standardAdapter.WriteException( writer, ex );
            }
        }
    }
}
