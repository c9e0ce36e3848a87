/*
 * Maps the Request-Id and Correlation-Context HTTP headers to and from activity options. For
 * incoming requests that pass the trust predicate, the parent id and the extra properties are read
 * from those headers. For outgoing requests, a Request-Id is generated from the parent context
 * when none is present. The parent's baggage properties are also written into Correlation-Context
 * by a nested visitor that reuses per-thread buffers. Requests rejected by the predicate are left
 * untouched in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Correlation
{
    /// <summary>
    /// An implementation of <see cref="ICorrelationProtocol"/> for HTTP using legacy protocol
    /// extensions from Microsoft Application Insights.
    /// </summary>
    public sealed class LegacyHttpCorrelationProtocol : ICorrelationProtocol
    {
        /// <summary>
        /// Evaluated first in both processing methods; only requests for which it returns true have
        /// their headers read or written.
        /// </summary>
        private readonly Predicate<CorrelationRequest> isTrustedRequestPredicate;

        /// <summary>
        /// Initializes a new <see cref="LegacyHttpCorrelationProtocol"/>.
        /// </summary>
        [Obsolete( "This constructor may enable security weaknesses. This Use the other constructor and filter trusted requests." )]
        public LegacyHttpCorrelationProtocol() : this( _ => true )
        {
        }

        public LegacyHttpCorrelationProtocol( Predicate<CorrelationRequest> isTrustedRequestPredicate )
        {
            this.isTrustedRequestPredicate = isTrustedRequestPredicate ??  throw new ArgumentNullException(nameof(isTrustedRequestPredicate) );
        }

        IncomingRequestOptions ICorrelationProtocol.GetIncomingRequestOptions( in CorrelationRequest request )
        {
            // No incoming options are contributed; the default value is returned for every
            // request.
            return default;
        }

        void ICorrelationProtocol.ProcessIncomingRequest( in CorrelationRequest request, ref OpenActivityOptions openActivityOptions )
        {
            if ( !this.isTrustedRequestPredicate( request ) )
            {
                return;
            }

            string requestId = null;
            // Only the first value of the header is used. A null or empty value makes the new
            // activity a synthetic root instead of a child.
            if ( request.TryGetHeader( "Request-Id", out var requestIdValues ) )
            {
                requestId = requestIdValues.FirstOrDefault();
            }

            if ( !string.IsNullOrEmpty( requestId ) )
            {
                openActivityOptions.SyntheticParentId = requestId;
            }
            else
            {
                openActivityOptions.IsSyntheticRootId = true;
            }

            // Get properties from the Correlation-Context header.
            var additionalProperties = openActivityOptions.Data;
           

            if ( request.TryGetHeader( "Correlation-Context", out var correlationContextValues ) )
            {
                
                foreach ( var header in correlationContextValues )
                {
                    if ( !string.IsNullOrEmpty( header ) )
                    {
                        // Each header value is a comma-separated list of key=value pairs. For
                        // example, "a=1, b = 2, =x, c" yields a=1 and b=2: "=x" has its '=' at
                        // index 0 and "c" has none. Keys and values are trimmed after splitting.
                        var correlationContextPairs = header.Split( separators, StringSplitOptions.RemoveEmptyEntries );
                        foreach ( var pair in correlationContextPairs )
                        {
                            var indexOfEqual = pair.IndexOf( '=' );
                            if ( indexOfEqual > 0 )
                            {
                                string key = pair.Substring( 0, indexOfEqual ).Trim();
                                string value = pair.Substring( indexOfEqual + 1 ).Trim();

                                // Properties are added as non-sensitive and chain onto the
                                // options' existing Data, so they accumulate across all header
                                // values.
                                additionalProperties = additionalProperties.WithAdditionalProperty(key, value, new LoggingPropertyOptions( isNonSensitive: true ));
                            }
                        }

                        // Data is written back only after a non-empty header value, so the options
                        // stay unchanged when no such value is present.
                        openActivityOptions.Data = additionalProperties;
                    }
                }
            }
        }

        void ICorrelationProtocol.ProcessOutgoingRequest(
            LoggingContext parentContext,
            in CorrelationRequest request,
            ref OpenActivityOptions openActivityOptions )
        {
            if ( !this.isTrustedRequestPredicate( request ) )
            {
                return;
            }

            string requestId = null;
            if ( request.TryGetHeader( "Request-Id", out var requestIdValues ) )
            {
                requestId = requestIdValues.FirstOrDefault();
            }

            // An existing Request-Id is kept as is. Otherwise an id is generated from the parent
            // context, marked as the synthetic root of the new activity and added to the request.
            if ( requestId == null )
            {
                requestId = parentContext.Backend.Options.SyntheticIdFormatter.GenerateChildContextId( parentContext );
                openActivityOptions.SyntheticRootId = requestId;
                openActivityOptions.IsSyntheticRootId = true;
                request.AddHeader( "Request-Id", requestId );
            }

            // Only the parent's baggage properties are collected. The builder stays null when none
            // were visited, which skips the header update.
            var visitorState = default(BaggageVisitor.State);
            var visitorOptions = new LoggingPropertyVisitorOptions( false, true, false );
            parentContext.VisitProperties( BaggageVisitor.Instance, ref visitorState, in visitorOptions );
            var stringBuilder = visitorState.StringBuilder;

            if ( stringBuilder != null )
            {
                // With exactly one existing value, that value is replaced by "existing, new" in a
                // single header value. With none or several, the baggage is added as another
                // value.
                if ( request.TryGetHeader( "Correlation-Context",
                    out var correlationContextValues ) && correlationContextValues.Count() == 1 )
                {
                    // Append is very expensive so we replace an existing correlation header for this request.
                    request.RemoveHeader( "Correlation-Context" );
                    request.AddHeader( "Correlation-Context",
                        correlationContextValues.Single() + ", " + stringBuilder);
                }
                else
                {
                    request.AddHeader( "Correlation-Context", stringBuilder.ToString() );
                }
            }
        }

        private static readonly char[] separators = { ',' };

        /// <summary>
        /// Serializes baggage properties as "name=value" pairs separated by ", ", keeping only the
        /// first occurrence of each name.
        /// </summary>
        private class BaggageVisitor : ILoggingPropertyVisitor<BaggageVisitor.State>
        {
            public static readonly BaggageVisitor Instance = new BaggageVisitor();

            // It is important that these static instances are thread-safe. Instead of using locks or concurrent object, we leverage
            // the observation that only one thread will ever use it. Therefore, we simply use thread-static values.

            private static readonly ThreadLocal<HashSet<string>> visitedPropertiesInstance =
                new ThreadLocal<HashSet<string>>( () => new HashSet<string>() );

            /// <summary>
            /// Both buffers are per thread and are cleared at their first use in each visit. The
            /// builder handed back in State therefore stays valid only until the next visit on the
            /// same thread, and the caller reads it right away.
            /// </summary>
            private static readonly ThreadLocal<UnsafeStringBuilder> stringBuilderInstance =
                new ThreadLocal<UnsafeStringBuilder>( () => new UnsafeStringBuilder( 1024, uppercase: true ) );

            void ILoggingPropertyVisitor<State>.Visit<TValue>( string name, TValue value, in LoggingPropertyOptions options,
                ref State state )
            {
                // The explicit interface member forwards to the public method, so both entry
                // points behave alike.
                this.Visit<TValue>( name, value, in options, ref state );
            }

            public void Visit<TValue>( string name, TValue value, in LoggingPropertyOptions options, ref State state )
            {
                // Properties that are not baggage are ignored entirely.
                if ( options.IsBaggage )
                {
                    // Lazily allocate state

                    if ( state.VisitedProperties == null )
                    {
                        state.VisitedProperties = visitedPropertiesInstance.Value;
                        state.VisitedProperties.Clear();
                    }

                    // HashSet.Add returns false for a name already seen, so a duplicate name keeps
                    // its first value.
                    if ( state.VisitedProperties.Add( name ) )
                    {
                        // Lazily allocate state
                        if ( state.StringBuilder == null )
                        {
                            state.StringBuilder = stringBuilderInstance.Value;
                            state.StringBuilder.Clear();
                        }

                        if ( state.StringBuilder.Length > 0)
                        {
                            state.StringBuilder.Append( ", " );
                        }

                        state.StringBuilder.Append( name );
                        state.StringBuilder.Append( '=' );

                        // The property's own formatter takes precedence; otherwise the registered
                        // logging formatter for TValue is used. Either way the value is written
                        // without quotes.
                        var formatter = options.Formatter
                            ?? FormatterRepository<LoggingFormattingRole>.Get<TValue>();

                        formatter.WithOptions( FormattingOptions.Unquoted )
                            .Write( state.StringBuilder, value );
                    }
                }
            }

            /// <summary>
            /// Passed by ref, so the lazily attached buffers survive between the Visit calls of one
            /// traversal.
            /// </summary>
            public struct State
            {
                public UnsafeStringBuilder StringBuilder;
                public HashSet<string> VisitedProperties;
            }
        }
    }
}
