/*
 * Lets correlation code handle any request object through untyped methods: read the remote host
 * and port, and add, remove or read headers.
 */
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Correlation
{
    public interface ICorrelationRequestAdapter
    {
        CorrelationRequestDirection Direction { get; }
        string GetRemoteHost( object request );
        int GetRemotePort( object request );
        void AddHeader( object request, string name, string value );
        void RemoveHeader( object request, string name );
        /// <summary>
        /// A header may carry several values under one name.
        /// </summary>
        bool TryGetHeader( object request, string name, out IEnumerable<string> values );

    }

    public enum CorrelationRequestDirection
    {
        In = 0,
        Out = 1
    }
}
