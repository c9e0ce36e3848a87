/*
 * Exception adapter that makes DebuggingServerException instances report the server-side data they
 * carry instead of their own local type and stack, and hands every other exception to the standard
 * packager adapter. Each method makes the same type test and picks one of these two sources.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk.User;
using System;
using System.Xml;

namespace PostSharp.VisualStudio.Debugging.Client
{
    [Immutable]
    internal sealed class DebuggingServerExceptionAdapter : IExceptionAdapter
    {
        /// <summary>
        /// One standard adapter per instance serves every exception that did not come from the
        /// debugging server.
        /// </summary>
        [Reference]
        private readonly ExceptionPackagerExceptionAdapter standardAdapter = new ExceptionPackagerExceptionAdapter();

        public string GetTypeFullName( Exception ex )
        {
            DebuggingServerException debuggingServerException = ex as DebuggingServerException;

            if ( debuggingServerException != null )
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
            DebuggingServerException debuggingServerException = ex as DebuggingServerException;

            if ( debuggingServerException != null )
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
            DebuggingServerException debuggingServerException = ex as DebuggingServerException;

            if ( debuggingServerException != null )
            {
                // The description is written raw, without escaping, so it must already be XML that
                // fits the writer's current position.
                writer.WriteRaw( debuggingServerException.SerializedException );
            }
            else
            {
                this.standardAdapter.WriteException( writer, ex );
            }
        }
    }
}
