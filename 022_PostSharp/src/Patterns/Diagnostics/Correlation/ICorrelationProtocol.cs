/*
 * Defines how a correlation protocol handles requests: incoming requests yield options and adjust
 * the activity about to open, while outgoing requests adjust it under a parent context.
 */
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Correlation
{
    public interface ICorrelationProtocol
    {
        IncomingRequestOptions GetIncomingRequestOptions( in CorrelationRequest request );
        void ProcessIncomingRequest( in CorrelationRequest request, ref OpenActivityOptions openActivityOptions );
        void ProcessOutgoingRequest( LoggingContext parentContext, in CorrelationRequest request, ref OpenActivityOptions openActivityOptions );
    }
}
