/*
 * Whether a correlated request is incoming or outgoing.
 */
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics.Correlation
{
    public enum CorrelationRequestDirection
    {
        In,
        Out,
    }
}
