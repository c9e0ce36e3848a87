using PostSharp.Extensibility;
using PostSharp.Constraints;
using System;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// A context the represents a custom activity (<see cref="LogActivityKind.Custom"/>).
    /// </summary>
    [InternalImplement]
    public interface ICustomActivityLoggingContext : ILoggingContext, IDisposable
    {
        /// <summary>
        /// Because this extends IDisposable, every instance obtained should be disposed.
        /// </summary>
        LogActivityKind CustomActivityKind { get; }
        double StartTimestamp { get; }
    }
}
