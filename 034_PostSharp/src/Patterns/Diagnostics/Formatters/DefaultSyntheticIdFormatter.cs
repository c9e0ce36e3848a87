using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    public class DefaultSyntheticIdFormatter : SyntheticIdFormatter
    {
        //  Implements the default strategy to generate unique order Ids.
        //  The general pattern is |<rootSyntheticId>.<contextId>_<nextChildId>.<nextChildId>.
        //  The following situations must be supported:

        //  1. context.SyntheticRootId is not null (a root context was created with an explicit synthetic Id) 

        //  2. context.SyntheticParentId is not null (a context was rejoined and SyntheticParentId was given, but not SyntheticRootId)

        //  3. context.IdGenerationStrategy == ContextIdGenerationStrategy.Global. All contexts that
        //     are not handled by (1) or (2)

        //  4. All other contexts, which are written as children of their parent context.


        public override void WriteContextId( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            this.WriteRecursive( stringBuilder, context );
        }

        public override void WriteRecordId( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            this.WriteParentContextWithId( stringBuilder, context, context.GetNextChildId() );
        }

        private static unsafe void WriteId( UnsafeStringBuilder stringBuilder, long id )
        {
            var length = stringBuilder.Length;

            var lastChar = (short*)(void*)stringBuilder.Buffer + stringBuilder.Length;

            stringBuilder.Append( '_' );

            // Write the ID that is appended to the parent ID.
            stringBuilder.Append( id );

            // Replace the placeholder with a letter that encodes the number of digits of the ID.
            *lastChar = (short)('a' + (stringBuilder.Length - (length + 1) - 1));
        }

        private static bool EndsWith( string s, char c )
        {
            return s[s.Length - 1] == c;
        }

        private void WriteParentContextWithId( UnsafeStringBuilder stringBuilder, LoggingContext parentContext, long id )
        {
            this.WriteRecursive( stringBuilder, parentContext );

            // If there is not enough space in the stringBuilder, we cannot write the ID, and truncated == true.
            var truncated = Truncate( stringBuilder, parentContext );

            if ( !truncated )
            {
                // If we can write the ID,
                // Test if we are continuing a sequence of IDs. In this case, the last char is underscore "_",
                // but we need to emit a ".". Placing the bufferPosition before the underscore allows this transformation.
                // But in this case, we will need to replace the transforme char with a dot again.

                var position = stringBuilder.Length - 1;
                var continuingSequence = stringBuilder[position] == '_';

                WriteId( stringBuilder, id );

                if ( continuingSequence )
                {
                    stringBuilder[position] = '.';
                    stringBuilder.Append( '_' );
                }
                else
                {
                    stringBuilder.Append( '.' );
                }
            }
        }


        private static bool Truncate( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            // Maximal ID is like max(|IHqb4FH3aUmy4busesaosA.VogpZC2ia0CAXeYtiJQdlg.qoOqxv3Dx0CqF2BtsuZxLg!2!2.2048223725051072_9223372036854775807#)
            const int size = 26;

            if ( (stringBuilder.Capacity - stringBuilder.Length) < size )
            {
                // We have truncated the string builder.
                // We are going to replace the end of the string with "#...ID...".

                string compactedLineage =
                    context.Backend.Options.RootSyntheticId;

                stringBuilder.Truncate( stringBuilder.Capacity - size - compactedLineage.Length );
                stringBuilder.Append( '.' );
                stringBuilder.Append( compactedLineage );
                stringBuilder.Append( '.' );
                WriteId( stringBuilder, LoggingServices.GetNextGlobalId() );

                // This marker indicates that the Id has been truncated. It should normally not occur in the Id.
                stringBuilder.Append( '#' );

                return true;
            }
            else
            {
                return false;
            }
        }

        private void WriteRecursive( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            if ( context.SyntheticIdLazy != null )
            {
                // Already calculated the synthetic Id
                stringBuilder.Append( context.SyntheticIdLazy );
                return;
            }

            if ( context.SyntheticRootId != null )
            {
                // A root ID has been given. 
                var syntheticId = context.SyntheticRootId;

                if ( syntheticId[0] != '|' )
                {
                    // Prefix with "|" if it's not already there.
                    stringBuilder.Append( "|" );
                }

                stringBuilder.Append( syntheticId );

                if ( !EndsWith( syntheticId, '.' ) )
                {
                    stringBuilder.Append( '.' );
                }

                return;
            }

            if ( context.SyntheticParentId != null )
            {
                var syntheticId = context.SyntheticParentId;

                if ( syntheticId[0] != '|' )
                {
                    // Prefix with "|" if it's not already there.
                    stringBuilder.Append( "|" );
                }

                stringBuilder.Append( syntheticId );

                if ( !EndsWith( syntheticId, '.' ) )
                {
                    stringBuilder.Append( '.' );
                }

                if ( !Truncate( stringBuilder, context ) )
                {
                    stringBuilder.Append( context.Backend.Options.RootSyntheticId );
                    stringBuilder.Append( '.' );
                    WriteId( stringBuilder, context.Id );
                    stringBuilder.Append( '_' );
                }

                return;
            }

            var id = context.Id;

            if ( context.IdGenerationStrategy == ContextIdGenerationStrategy.Global )
            {
                // This context is a global (root) context.
                stringBuilder.Append( "|" );
                stringBuilder.Append( context.Backend.Options.RootSyntheticId );                
                stringBuilder.Append( "." );
                WriteId( stringBuilder, id );
                stringBuilder.Append( "." );
            }
            else
            {
                // This context is a child context.
                this.WriteParentContextWithId( stringBuilder, context.ParentContext, id );
            }
        }
    }
}
