/*
 * Lists the named kinds of logging context as a plain enumeration.
 */
namespace PostSharp.Patterns.Diagnostics.Contexts
{
    public enum LoggingContextKind
    {
        /// <summary>
        /// Value zero, so an unset LoggingContextKind defaults to Thread.
        /// </summary>
        Thread,
        AsyncMethod,
        SyncMethod,
        SyncCustomActivity,
        AsyncCustomActivity,
        Ephemeral,
        Iterator
    }
}
