/*
 * Defines the push/pop contract for per-kind logging contexts and the cookie that records one
 * push. The cookie holds the pushed context, the context it replaced, and the owner to pop it
 * from, so Restore undoes exactly that push.
 */
namespace PostSharp.Patterns.Diagnostics.Contexts
{
    internal interface ILocalLoggingContext
    {
        LocalLoggingContextCookie PushContext( LocalContextKind kind, LoggingContext context );

        void PopContext( LocalContextKind kind, ref LocalLoggingContextCookie cookie );

        LoggingContext PeekContext( LocalContextKind kind );
    }

    internal enum LocalContextKind
    {
        ThreadLocal,
        AsyncLocal
    }

    internal struct LocalLoggingContextCookie
    {
        private readonly LocalContextKind kind;

        internal LoggingContext Context { get; }

        internal LoggingContext ParentContext { get; }

        internal ILocalLoggingContext LocalContext { get; }

        // ReSharper disable once UnusedMember.Global
        public LocalLoggingContextCookie( LoggingContext context, LoggingContext parentContext, ILocalLoggingContext localContext, LocalContextKind kind )
        {
            this.Context = context;
            this.ParentContext = parentContext;
            this.LocalContext = localContext;
            this.kind = kind;
        }

        public void Restore()
        {
            if ( this.LocalContext != null )
            {
                // Passes the cookie itself so the owner can check that its Context is still on top
                // before putting ParentContext back.
                this.LocalContext.PopContext( this.kind, ref this );
            }

            // Clearing makes a second Restore do nothing, since LocalContext becomes null.
            this = default(LocalLoggingContextCookie);
        }
    }
}
