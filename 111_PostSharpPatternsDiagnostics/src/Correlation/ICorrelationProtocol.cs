/*
 * Defines how a correlation protocol handles requests: reading options for an incoming request
 * and, through the ref parameter, adjusting activity options for incoming requests and for
 * outgoing ones under a parent context.
 */
using PostSharp.Patterns.Diagnostics.Correlation;
using PostSharp.Patterns.Diagnostics.Contexts;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Correlation
{
    public interface ICorrelationProtocol
    {
        IncomingRequestOptions GetIncomingRequestOptions( in CorrelationRequest request );
        
        void ProcessIncomingRequest( in CorrelationRequest request, ref OpenActivityOptions openActivityOptions );

        void ProcessOutgoingRequest( LoggingContext parentContext, in CorrelationRequest request, ref OpenActivityOptions openActivityOptions );
    }
}
