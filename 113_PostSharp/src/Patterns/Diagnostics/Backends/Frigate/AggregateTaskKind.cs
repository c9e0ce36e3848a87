/*
 * Kinds of tracked task: a correlated context, or a WaitAny or WaitAll aggregate.
 */
namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal enum AggregateTaskKind
    {
        CorrelatedContext,
        WaitAny,
        WaitAll
    }
}
