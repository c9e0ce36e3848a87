/*
 * Keeps a per-async-flow stack of logging contexts: the top lives in an AsyncLocal, and each
 * pushed context links to the one below through AsyncLocalParent, so Push and Pop must be strictly
 * nested.
 */
using PostSharp.Patterns.Diagnostics.Contexts;
using System;
using System.Threading;

namespace PostSharp.Patterns.Diagnostics
{
    class AsyncLocalContextStack
    {
        private readonly AsyncLocal<LoggingContext> current = new AsyncLocal<LoggingContext>();

        public LoggingContext Push(LoggingContext context)
        {
            // A context can hold only one stack position; Pop clears the link so it can be pushed
            // again.
            if (context.AsyncLocalParent != null)
            {
                throw new ArgumentException(FormattableString.Invariant($"The context {context} has already an {nameof(context.AsyncLocalParent)}: {context.AsyncLocalParent}."));
            }

            var previousContext = this.current.Value;
            context.AsyncLocalParent = previousContext;

            this.current.Value = context;

            // Null when the stack was empty.
            return previousContext;
        }

        public void Pop(LoggingContext context)
        {
            // Popping anything but the top throws and leaves the stack unchanged.
            if (context != this.current.Value)
            {
                throw new InvalidOperationException(FormattableString.Invariant($"Cannot pop the context {context} because it is not equal to the current context {this.current.Value}."));
            }

            this.current.Value = context.AsyncLocalParent;
            context.AsyncLocalParent = null;
        }

        public LoggingContext Current => this.current.Value;
    }
}
