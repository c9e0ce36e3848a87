/*
 * Abstracts an untyped request object for correlation: its direction, remote host and port, and
 * adding, removing and reading headers, where one name may yield several values.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Correlation
{
    public interface ICorrelationRequestAdapter
    {
        CorrelationRequestDirection Direction { get; }

        string GetRemoteHost(object request);

        int GetRemotePort(object request);

        void AddHeader( object request, string name, string value );

        void RemoveHeader( object request, string name );

        bool TryGetHeader( object request, string name, out IEnumerable<string>? values );
    }
}
