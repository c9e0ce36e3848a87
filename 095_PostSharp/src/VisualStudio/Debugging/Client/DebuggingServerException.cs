/*
 * Wraps an exception reported by the debugging server so the client can raise it locally, keeping
 * the server-side type name, stack trace and serialized description, all read straight from the
 * held notification.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Debugging.Server;
using System;

namespace PostSharp.VisualStudio.Debugging.Client
{
    [Immutable]
    internal class DebuggingServerException : Exception
    {
        [Reference]
        private readonly ExceptionNotification notification;

        public DebuggingServerException( ExceptionNotification notification )
        {
            this.notification = notification;
        }

        public string OriginalTypeFullName
        {
            get { return this.notification.ExceptionType; }
        }

        public string OriginalStackTrace
        {
            get { return this.notification.StackTrace; }
        }

        public string SerializedException
        {
            get { return this.notification.Description; }
        }
    }
}
