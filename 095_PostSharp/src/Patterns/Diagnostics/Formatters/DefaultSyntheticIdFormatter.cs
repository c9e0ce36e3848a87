/*
 * Builds synthetic identifiers by walking up the chain of parent contexts: each context adds a
 * segment ending in '.', and a context numbered among its parent's children first writes its
 * parent's identifier. Numbers are prefixed by a letter giving the digit count minus one, so 7
 * becomes "a7" and 123 becomes "c123". External root or parent ids start the string, a cached
 * identifier is copied as is, and a builder short of room is cut and closed with a fresh global
 * number and '#'.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Default implementation of a <see cref="SyntheticIdFormatter"/>.
    /// </summary>
    public class DefaultSyntheticIdFormatter : SyntheticIdFormatter
    {
        /// <summary>
        /// Writes the synthetic identifier of a context. The identifier can span multiple processes,
        /// domains or machines, depending on the value of <see cref="LoggingContext.SyntheticRootId"/>
        /// or <see cref="LoggingContext.SyntheticParentId"/>.
        /// </summary>
        /// <param name="stringBuilder">Target string builder.</param>
        /// <param name="context">Context whose synthetic identifier is to be written.</param>
        public override void WriteContextId( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            this.WriteRecursive( stringBuilder, context );
        }

        /// <summary>
        /// Serializes the synthetic identifier of the next log record directly inside a parent context.
        /// For contexts, use <see cref="WriteContextId"/>.
        /// </summary>
        public override void WriteRecordId( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            // Each call takes the context's next child number, so successive records in one
            // context get consecutive suffixes.
            this.WriteParentContextWithId( stringBuilder, context, context.GetNextChildId() );
        }

        static unsafe void WriteId( UnsafeStringBuilder stringBuilder, long id )
        {
            int startPosition = stringBuilder.Length;

            // Points at the slot where the '_' placeholder goes, so it can be overwritten once the
            // digit count is known.
            short* s = (short*) (void*) stringBuilder.Buffer + stringBuilder.Length;

            stringBuilder.Append( '_' );
            // For id 42 this adds "_42", three characters, so the placeholder becomes 'a' + 1 =
            // 'b', giving "b42".
            stringBuilder.Append( id );

            // Replaces the separator by a letter that encodes the number of digits.
            *s = (short) ('a' + (stringBuilder.Length - startPosition - 1 - 1));
        }

        private static bool EndsWith(string s, char c) => s[s.Length - 1] == c;

        private void WriteParentContextWithId( UnsafeStringBuilder stringBuilder, LoggingContext parentContext, long id )
        {
            this.WriteRecursive(stringBuilder, parentContext);

            if (!Truncate( stringBuilder, parentContext ))
            {
                {
                    int controlPosition = stringBuilder.Length - 1;
                    // A trailing '_' comes from a segment built on an external parent id; it
                    // becomes '.', and '_' moves after the new number, so "x_" turns into "x.a3_"
                    // for child 3, while "x." turns into "x.a3.".
                    bool patchControl = stringBuilder[controlPosition] == '_';
                    WriteId( stringBuilder, id );

                    if (patchControl)
                    {
                        stringBuilder[controlPosition] = '.';
                        stringBuilder.Append('_');
                    }
                    else
                    {
                        stringBuilder.Append('.');
                    }
                }
            }
        }

        private static bool Truncate( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            int expectedLength = 26;
            // 26 characters are kept for a last segment; with less room the builder is cut back so
            // the root id, separators, a new global number and '#' still fit, and the caller then
            // writes no id of its own.
            if (stringBuilder.Capacity - stringBuilder.Length < expectedLength)
            {
                string rootSyntheticId = context.Backend.Options.RootSyntheticId;
                stringBuilder.Truncate(stringBuilder.Capacity - expectedLength - rootSyntheticId.Length);
                stringBuilder.Append('.');
                stringBuilder.Append(rootSyntheticId);
                stringBuilder.Append('.');
                WriteId( stringBuilder, LoggingServices.GetNextGlobalId() );
                stringBuilder.Append('#');

                return true;
            }

            return false;
        }

        private void WriteRecursive( UnsafeStringBuilder stringBuilder, LoggingContext context )
        {
            // Holds the value cached by LoggingContext.SyntheticId, so an ancestor already
            // formatted ends the walk.
            if (context.SyntheticIdLazy != null)
            {
                stringBuilder.Append(context.SyntheticIdLazy);
                return;
            }

            if (context.SyntheticRootId != null)
            {
                // One component of the synthetic ID is exogenous.
                string s = context.SyntheticRootId;
                // A missing leading '|' and trailing '.' are added so the external id forms a
                // whole first segment.
                if ( s[0] != '|' )
                {
                    stringBuilder.Append( "|" );
                }

                stringBuilder.Append(s);

                if (!EndsWith(s, '.'))
                {
                    stringBuilder.Append('.');
                }
            }
            else if (context.SyntheticParentId != null)
            {
                // One component of the synthetic ID is exogenous.
                string s = context.SyntheticParentId;
                if ( s[0] != '|' )
                {
                    stringBuilder.Append( "|" );
                }

                stringBuilder.Append(s);

                if (!EndsWith(s, '.'))
                {
                    stringBuilder.Append('.');
                }

                if (!Truncate(stringBuilder, context))
                {
                    // The process's root id and this context's number follow, closed by '_' for
                    // WriteParentContextWithId to patch.
                    stringBuilder.Append(context.Backend.Options.RootSyntheticId);
                    stringBuilder.Append('.');
                    WriteId( stringBuilder, context.Id );
                    stringBuilder.Append('_');
                }
            }
            else
            {
                long id = context.Id;

                switch ( context.IdGenerationStrategy )
                {
                    // With root id "R" and id 123 this writes "|R.c123."; a child numbered 2 under
                    // it recurses and gives "|R.c123.a2.".
                    case ContextIdGenerationStrategy.Global:
                        stringBuilder.Append("|");
                        stringBuilder.Append(context.Backend.Options.RootSyntheticId);
                        stringBuilder.Append(".");
                        WriteId( stringBuilder, id);
                        stringBuilder.Append(".");
                        break;
                    
                    default:
                        this.WriteParentContextWithId( stringBuilder, context.ParentContext, id );
                        break;
                }
            }
        }
    }
}
