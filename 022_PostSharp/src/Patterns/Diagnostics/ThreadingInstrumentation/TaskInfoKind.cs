/*
 * Kinds of task information: a method, a correlated context, or a WhenAny or WhenAll combinator.
 */
namespace PostSharp.Patterns.Diagnostics.ThreadingInstrumentation
{
    public enum TaskInfoKind
    {
        Method,
        CorrelatedContext,

        WhenAny,
        WhenAll
    }
}
