/*
 * Wraps an exception notification from the debugging server as a local exception, so that the
 * server-side exception's type name, stack trace and serialized description can be reported in
 * place of this wrapper's own.
 */
using System;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Debugging.Server;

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

        public string OriginalTypeFullName => this.notification.ExceptionType;
        public string OriginalStackTrace => this.notification.StackTrace;
        public string SerializedException => this.notification.Description;
    }
}
