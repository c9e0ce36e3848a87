/*
 * Represents one synchronous method call across several child backends, opening each child's
 * method context lazily. Open stores the member info. GetOrOpenChildContext creates a child
 * context once per slot, then opens it with that member info rebased onto the child's type source
 * and thread context. A failure is reported and the slot receives a null-backend context. Recycle
 * clears the open flags so the next method reopens each child.
 */
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerSyncMethodLoggingContext : SyncMethodLoggingContext,
                                                                IMultiplexerLoggingContext
    {
        private readonly MultiplexerBackend multiplexerBackend;
        private readonly MultiplexerThreadLoggingContext threadContext;

        private readonly SyncMethodLoggingContext?[] childContexts;
        private readonly bool[] isChildContextOpen;

        /// <summary>
        /// Copy taken in Open; its Source must be a MultiplexerTypeSource for children to be
        /// opened.
        /// </summary>
        private LogMemberInfo currentMemberInfo;

        public MultiplexerSyncMethodLoggingContext(
            MultiplexerBackend multiplexerBackend,
            MultiplexerThreadLoggingContext threadContext ) : base( threadContext )
        {
            var backendCount = multiplexerBackend.Backends.Count;
            this.childContexts = new SyncMethodLoggingContext[backendCount ];
            this.isChildContextOpen = new bool[backendCount ];

            this.multiplexerBackend = multiplexerBackend;
            this.threadContext = threadContext;
        }

        public LoggingContext? GetOpenChildContextOrNull( int index )
            => this.isChildContextOpen[index] ? this.childContexts[index] : null;

        public LoggingContext GetOrOpenChildContext( int index )
        {
            var child = this.childContexts[index];
            if ( this.isChildContextOpen[index] )
            {
                // The open flag is set only after a context has been stored in the slot, so the
                // slot is not null here.
                return child!;
            }
            else
            {
                try
                {
                    if ( child == null )
                    {
                        child = this.childContexts[index] = this.multiplexerBackend.Backends[index]
                                                                 .CreateSyncMethodContext2( this.threadContext
                                                                     .ChildContexts[index] );
                    }

                    var multiplexerTypeSource = (MultiplexerTypeSource) this.currentMemberInfo.Source;
                    var childTypeSource = multiplexerTypeSource.Sources[index];

                    // Gives the child the same member but with its own source and its own
                    // per-thread context at the same index.
                    var childMemberInfo = this.currentMemberInfo.WithLoggingSourceLocalState(
                        childTypeSource, this.threadContext.ChildContexts[index] );

                    child.Open( ref childMemberInfo );
                }
                catch ( Exception exception )
                {
                    LoggingServices.OnInternalException( exception, this.multiplexerBackend.Backends[index] );
                    child = NullLoggingBackend.Instance.CreateSyncMethodContext2(
                        NullLoggingBackend.Instance.GetThreadContext() );
                }
            }

            // Reached after both success and fallback, so the slot always holds a context and is
            // marked open.
            this.childContexts[index] = child;
            this.isChildContextOpen[index] = true;
            return child;
        }

        public override void Open( ref LogMemberInfo memberInfo )
        {
            base.Open( ref memberInfo );
            this.currentMemberInfo = memberInfo;
        }

        protected override void Dispose( bool disposing )
        {
            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                var child = this.childContexts[i];

                try
                {
                    if ( child != null )
                    {
                        child.Dispose();
                    }
                }
                catch ( Exception exception )
                {
                    LoggingServices.OnInternalException( exception, child!.Backend );
                }
            }

            base.Dispose( disposing );
        }

        /// <summary>
        /// The base is recycled before the children. A child whose Recycle throws is replaced by a
        /// null-backend context so the slot stays usable.
        /// </summary>
        internal override void Recycle()
        {
            base.Recycle();

            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                var child = this.childContexts[i];

                try
                {
                    if ( child != null )
                    {
                        child.Recycle();
                    }

                    this.isChildContextOpen[i] = false;
                }
                catch ( Exception exception )
                {
                    LoggingServices.OnInternalException( exception, child!.Backend );
                    this.childContexts[i] = NullLoggingBackend.Instance.CreateSyncMethodContext2(
                        NullLoggingBackend.Instance.GetThreadContext() );
                }
            }
        }
    }
}
