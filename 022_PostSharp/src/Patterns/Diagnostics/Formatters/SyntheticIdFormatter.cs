/*
 * Builds textual synthetic ids for logging contexts and records. An id is a chain of dot-separated
 * segments beginning with '|'. Each numeric segment is written by WriteId as a letter giving its
 * length, followed by the number. A trailing '.' ends an id built from the context's own chain,
 * '_' one that hangs under an external parent id, and '#' one shortened because the builder ran
 * out of room. Hierarchical ids recurse through parent context data and global ids through the
 * activation context. Both honour root and parent overrides before falling back to the backend's
 * root id.
 */
using PostSharp.Patterns.Diagnostics.Backends.Configuration;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Formatters;
using System;


namespace PostSharp.Patterns.Diagnostics.Formatters
{
    public abstract class SyntheticIdFormatter
    {
        public abstract void WriteContextId( UnsafeStringBuilder stringBuilder, LoggingContext context );

        public abstract void WriteRecordId( UnsafeStringBuilder stringBuilder, LoggingContext context );

        /// <summary>
        /// The base class has no child-id scheme and throws NotSupportedException.
        /// </summary>
        public virtual string GenerateChildContextId( LoggingContext context )
        {
            throw new NotSupportedException();
        }
    }

    public class DefaultSyntheticIdFormatter : SyntheticIdFormatter, IDisposable
    {
        public override void WriteContextId( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            if ( context.IdGenerationStrategy == ContextIdGenerationStrategy.Hierarchical )
            {
                var hci = context.ExecutionContextData;
                WriteHierarchicalId( stringBuilder, hci, context.Backend);
            }
            else
            {
                WriteGlobalId( stringBuilder, context );
            }
        }

        public override void WriteRecordId( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            if ( context.IdGenerationStrategy == ContextIdGenerationStrategy.Hierarchical )
            {
                // A record id is the context's id followed by the context's next child number, so
                // successive records get successive suffixes.
                WriteHierarchicalParentContextWithId( stringBuilder, context.HierarchicalContextIdInfo, context.Backend, context.GetNextChildId() );
            }
            else
            {
                WriteGlobalParentContextWithId( stringBuilder, context, context.GetNextChildId() );
            }
        }

        public override string GenerateChildContextId( LoggingContext context )
        {
            // The builder comes from the pool and is returned in finally even when writing the id
            // throws.
            var stringBuilder = this.stringBuilderPool.GetInstance();
            try
            {
                switch ( context )
                {
                    // A thread context gets a fresh global segment directly under the backend
                    // root. For global id 7 the result is "|root.a7.".
                    case ThreadLoggingContext _:
                        stringBuilder.Append( '|' );
                        stringBuilder.Append( context.Backend.Options.RootSyntheticId );
                        stringBuilder.Append( '.' );
                        WriteId( stringBuilder, LoggingServices.GetNextGlobalId() );
                        stringBuilder.Append( '.' );
                        break;
                    default:
                        // Other contexts follow the backend-wide strategy, not the context's own.
                        // Hierarchical ids consume the context's child counter, while global ids
                        // draw from LoggingServices.GetNextGlobalId.
                        if ( context.Backend.Options.ContextIdGenerationStrategy == ContextIdGenerationStrategy.Hierarchical )
                        {
                            WriteHierarchicalParentContextWithId( stringBuilder, context.HierarchicalContextIdInfo,
                                context.Backend, context.GetNextChildId() );
                        }
                        else
                        {
                            WriteGlobalParentContextWithId( stringBuilder, context, LoggingServices.GetNextGlobalId() );
                        }

                        break;
                }

                return stringBuilder.ToString();
            }
            finally
            {
                this.stringBuilderPool.ReturnInstance( stringBuilder );
            }
        }

        /// <summary>
        /// Reserves one character, appends the id, then overwrites the reserved character with 'a'
        /// plus the number of characters the id took, minus one. Id 42 becomes "b42" and id 7
        /// becomes "a7". The pointer is taken before appending, so it addresses the reserved slot.
        /// </summary>
        private static unsafe void WriteId( UnsafeStringBuilder stringBuilder, long id )
        {
            const char sentinelChar = '_';
            int prevLength = stringBuilder.Length;
            char* sentinel = (char*)(IntPtr)stringBuilder.Buffer + stringBuilder.Length;
            stringBuilder.Append( sentinelChar );
            stringBuilder.Append( id );
            *sentinel = (char)( 'a' + ( stringBuilder.Length - ( prevLength + 1 ) - 1 ) );
        }


        /// <summary>
        /// Reads the last character, so the string must be non-empty.
        /// </summary>
        private static bool EndsWith( string s, char c )
        {
            return s[s.Length - 1] == c;
        }



        /// <summary>
        /// Writes the parent's id and appends this child's segment, unless Truncate has already
        /// closed the id. If the parent id ends with '_', that underscore becomes '.' and a new '_'
        /// follows the child: "|x.root.a5_" with 12 becomes "|x.root.a5.b12_". Otherwise
        /// "|root.a5." becomes "|root.a5.b12.".
        /// </summary>
        private void WriteHierarchicalParentContextWithId( UnsafeStringBuilder stringBuilder, IHierarchicalContextIdInfo contextData, LoggingBackend backend, long id )
        {
            WriteHierarchicalId( stringBuilder, contextData, backend );
            if ( !Truncate( stringBuilder, backend ) )
            {
                int last = stringBuilder.Length - 1;
                // last indexes the parent id's final character before the child segment is
                // appended, so the write at that index below replaces the parent's terminator.
                bool idIsSentinel = ( stringBuilder[last] == '_' );
                WriteId( stringBuilder, id );
                if ( idIsSentinel )
                {
                    stringBuilder[last] = '.';
                    stringBuilder.Append( '_' );
                }
                else
                {
                    stringBuilder.Append( '.' );
                }
            }
        }

        private void WriteGlobalParentContextWithId( UnsafeStringBuilder stringBuilder, LoggingContext parentContext, long id )
        {
            WriteGlobalId( stringBuilder, parentContext );
            if ( !Truncate( stringBuilder, parentContext.Backend ) )
            {
                int last = stringBuilder.Length - 1;
                bool idIsSentinel = ( stringBuilder[last] == '_' );
                WriteId( stringBuilder, id );
                if ( idIsSentinel )
                {
                    stringBuilder[last] = '.';
                    stringBuilder.Append( '_' );
                }
                else
                {
                    stringBuilder.Append( '.' );
                }
            }
        }

        /// <summary>
        /// Keeps room for what follows. When fewer than 26 characters remain, the id is cut to
        /// leave space for the root id plus that margin. It is then ended with ".root.", a fresh
        /// global id segment and '#'. Returns true in that case so callers append nothing more.
        /// </summary>
        private static bool Truncate( UnsafeStringBuilder stringBuilder, LoggingBackend context )
        {
            const int reservedSpace = 26;
            if ( stringBuilder.Capacity - stringBuilder.Length < reservedSpace )
            {
                var rootSyntheticId = context.Options.RootSyntheticId;
                stringBuilder.Truncate( stringBuilder.Capacity - reservedSpace - rootSyntheticId.Length );
                stringBuilder.Append( '.' );
                stringBuilder.Append( rootSyntheticId );
                stringBuilder.Append( '.' );
                WriteId( stringBuilder, LoggingServices.GetNextGlobalId() );
                stringBuilder.Append( '#' );
                return true;
            }

            return false;
        }

        /// <summary>
        /// Precedence is the context's synthetic root id, then its synthetic parent id, then its
        /// own id. Overrides must be non-empty; a missing leading '|' is added and a trailing '.'
        /// ensured.
        /// </summary>
        private void WriteGlobalId( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            if ( context.SyntheticRootId != null )
            {
                var syntheticRootId = context.SyntheticRootId;
                if ( syntheticRootId[0] != '|' )
                {
                    stringBuilder.Append( '|' );
                }

                stringBuilder.Append( syntheticRootId );
                if ( !EndsWith( syntheticRootId, '.' ) )
                {
                    stringBuilder.Append( '.' );
                }
            }
            else if ( context.SyntheticParentId != null )
            {
                var syntheticParentId = context.SyntheticParentId;
                if ( syntheticParentId[0] != '|' )
                {
                    stringBuilder.Append( '|' );
                }

                stringBuilder.Append( syntheticParentId );
                if ( !EndsWith( syntheticParentId, '.' ) )
                {
                    stringBuilder.Append( '.' );
                }

                // Under an external parent id, the context's own segment is the backend root and
                // its id, closed with '_'. For example, parent "p" and id 3 give "|p.root.a3_".
                if ( !Truncate( stringBuilder, context.Backend ) )
                {
                    stringBuilder.Append( context.Backend.Options.RootSyntheticId );
                    stringBuilder.Append( '.' );
                    WriteId( stringBuilder, context.Id );
                    stringBuilder.Append( '_' );
                }
            }
            else
            {
                var id = context.Id;
                if ( context.IdGenerationStrategy == ContextIdGenerationStrategy.Global )
                {
                    stringBuilder.Append( '|' );
                    stringBuilder.Append( context.Backend.Options.RootSyntheticId );
                    stringBuilder.Append( '.' );
                    WriteId( stringBuilder, id );
                    stringBuilder.Append( '.' );
                }
                else
                {
                    // Other strategies nest under the activation context's id recursively, with
                    // this context's id as the child segment.
                    WriteGlobalParentContextWithId( stringBuilder, context.ActivationContext, id );
                }
            }
        }

        /// <summary>
        /// Same precedence as WriteGlobalId, but read from hierarchical context data and recursing
        /// through its Parent.
        /// </summary>
        private void WriteHierarchicalId( UnsafeStringBuilder stringBuilder, [Required] IHierarchicalContextIdInfo contextData, LoggingBackend backend )
        {
            var syntheticIdRootOverride = contextData.SyntheticIdRootOverride;
            if ( syntheticIdRootOverride != null )
            {
                if ( syntheticIdRootOverride[0] != '|' )
                {
                    stringBuilder.Append( '|' );
                }

                stringBuilder.Append( syntheticIdRootOverride );
                if ( !EndsWith( syntheticIdRootOverride, '.' ) )
                {
                    stringBuilder.Append( '.' );
                }
            }
            else if ( contextData.SyntheticIdParentOverride != null )
            {
                var syntheticIdParentOverride = contextData.SyntheticIdParentOverride;
                if ( syntheticIdParentOverride[0] != '|' )
                {
                    stringBuilder.Append( '|' );
                }

                stringBuilder.Append( syntheticIdParentOverride );
                if ( !EndsWith( syntheticIdParentOverride, '.' ) )
                {
                    stringBuilder.Append( '.' );
                }

                if ( !Truncate( stringBuilder, backend ) )
                {
                    stringBuilder.Append( backend.Options.RootSyntheticId );
                    stringBuilder.Append( '.' );
                    WriteId( stringBuilder, contextData.ContextId );
                    stringBuilder.Append( '_' );
                }
            }
            else
            {
                var id = contextData.ContextId;
                if ( contextData.IdGenerationStrategy == ContextIdGenerationStrategy.Global )
                {
                    stringBuilder.Append( '|' );
                    stringBuilder.Append( backend.Options.RootSyntheticId );
                    stringBuilder.Append( '.' );
                    WriteId( stringBuilder, id );
                    stringBuilder.Append( '.' );
                }
                else
                {
                    WriteHierarchicalParentContextWithId( stringBuilder, contextData.Parent, backend, id );
                }
            }
        }

        /// <summary>
        /// Shared by the GenerateChildContextId calls on this instance and released by Dispose.
        /// </summary>
        private readonly UnsafeStringBuilderPool stringBuilderPool = new UnsafeStringBuilderPool( 512, true, 32 );


        protected virtual void Dispose( bool disposing )
        {
            this.stringBuilderPool.Dispose();
        }

        public void Dispose()
        {
            this.Dispose( true );
        }
    }
}
