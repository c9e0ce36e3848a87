/*
 * Exposes a logger, activity options and a semantic flag as read-only properties.
 */
namespace PostSharp.Patterns.Diagnostics.Fluent
{
    public interface ILoggingActivityFactory
    {
        ILogger2 Logger { get; }

        LogActivityOptions Options { get; }

        bool IsSemantic { get; }
    }
}
