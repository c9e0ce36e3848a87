/*
 * Keeps one current logging context per kind, thread-local or async-local, starting at the owner
 * itself. PushContext swaps in a new top and returns a cookie holding the previous one.
 * PopContext, usually reached through the cookie's Restore, checks that the top matches and puts
 * the previous one back, so pushes must be undone in reverse order. Async contexts pushed on the
 * async-local kind do not change the top at all.
 */
using System;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Being a struct, its state persists only while it is held in a mutable field and called in
    /// place; a copy would push onto its own separate slots.
    /// </summary>
    internal struct LocalLoggingContextImpl
    {
        private Impl asyncLocal;
        private Impl threadLocal;

        public LocalLoggingContextImpl( ILocalLoggingContext owner )
        {
            this.threadLocal = new Impl( owner, LocalContextKind.ThreadLocal );
            this.asyncLocal = new Impl( owner, LocalContextKind.AsyncLocal );
            
        }

        public LoggingContext PeekContext( LocalContextKind kind )
        {
            switch ( kind )
            {
                case LocalContextKind.ThreadLocal:
                    return this.threadLocal.PeekContext( kind );
                case LocalContextKind.AsyncLocal:
                    var localContext = this.asyncLocal.PeekContext(kind);
                    return localContext;
                default:
                    throw new ArgumentOutOfRangeException( nameof(kind) );
            }
        }

        public LocalLoggingContextCookie PushContext( LocalContextKind kind, LoggingContext context )
        {
            switch ( kind )
            {
                case LocalContextKind.ThreadLocal:
                    return this.threadLocal.PushContext( kind, context );
                case LocalContextKind.AsyncLocal:
                    // An async context leaves the async-local top untouched; the cookie gets a
                    // null LocalContext, so Restore pops nothing, and its ParentContext is just
                    // the current top. For example, with top A, pushing async B leaves Peek still
                    // returning A.
                    if (context.IsAsync)
                    {
                        var localContext = this.asyncLocal.PeekContext(LocalContextKind.AsyncLocal);
                        var asyncCookie = new LocalLoggingContextCookie( context, localContext, null, LocalContextKind.AsyncLocal );
                        return asyncCookie;
                    }
                    return this.asyncLocal.PushContext( kind, context );
                default:
                    throw new ArgumentOutOfRangeException( nameof(kind) );
            }
        }

        public void PopContext( LocalContextKind kind, ref LocalLoggingContextCookie cookie )
        {
            switch ( kind )
            {
                case LocalContextKind.ThreadLocal:
                    this.threadLocal.PopContext( kind, ref cookie );
                    break;
                case LocalContextKind.AsyncLocal:
                    this.asyncLocal.PopContext( kind, ref cookie );
                    break;
                default:
                    throw new ArgumentOutOfRangeException( nameof(kind) );
            }
        }


        /// <summary>
        /// Holds a single top slot rather than a stack; each earlier top lives only in the cookie
        /// that replaced it.
        /// </summary>
        private struct Impl
        {
            private readonly ILocalLoggingContext owner;
            private readonly LocalContextKind kind;
            private LoggingContext topContext;

            public Impl( ILocalLoggingContext owner, LocalContextKind kind )
            {
                this = default(Impl);
                this.owner = owner;
                this.kind = kind;
                // The owner is the bottom context, returned by Peek when nothing is pushed; the
                // cast requires the owner to be a LoggingContext.
                this.topContext = (LoggingContext) owner;
            }

            public LoggingContext PeekContext( LocalContextKind kind )
            {
                return topContext;
            }

            public LocalLoggingContextCookie PushContext( LocalContextKind kind, LoggingContext context )
            {
                LoggingContext previousContext = this.topContext;
                this.topContext = context;
                return new LocalLoggingContextCookie( context, previousContext, this.owner, kind );
            }

            public void PopContext( LocalContextKind kind, ref LocalLoggingContextCookie cookie )
            {
                // Reference comparison enforces last-in-first-out order: after pushing B then C,
                // popping B's cookie first throws, since C is on top.
                if ( this.topContext != cookie.Context )
                {
                    throw new InvalidOperationException(
                        $"Cannot pop the {kind} context {cookie.Context} because it is not equal to the current context {this.topContext}." );
                }

                this.topContext = cookie.ParentContext;
            }
        }
    }
}
