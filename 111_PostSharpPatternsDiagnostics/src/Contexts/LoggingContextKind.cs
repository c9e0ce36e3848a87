/*
 * Kinds of logging context: thread, method, custom activity, ephemeral or iterator.
 */
namespace PostSharp.Patterns.Diagnostics.Contexts
{
    public enum LoggingContextKind
    {
        Thread,
        AsyncMethod,
        SyncMethod,
        SyncCustomActivity,
        AsyncCustomActivity,
        Ephemeral,
        Iterator,
    }
}
