using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics
{
  /// <summary>
  /// Stores the source-local state. An instance of this class is created each time
  /// a log statement is encountered. If this statement does the first and only reference to the <see cref="LoggingTypeSource"/>,
  /// then this state should capture all necessary state.
  /// </summary>
  public readonly struct LoggingSourceLocalState
  {
    /// <summary>
    /// Gets the source of this logger instance.
    /// </summary>
    public LoggingTypeSource? Source { get; }

    /// <summary>
    /// Determines whether the logging level for this source is enabled in the context
    /// of the current thread. This method does not check the logging level configuration of the role.
    /// </summary>
    /// <param name="level">The logging level being checked.</param>
    /// <returns><c>True</c> if the logging level is enabled, otherwise <c>false</c>.</returns>
    public bool IsEnabled(LogLevel level)
    {
      return this.Source != null && this.Source.IsEnabled(level);
    }

    /// <summary>
    /// Gets the <see cref="Backend"/>.
    /// </summary>
    public LoggingBackend? Backend => Source!.Backend;

    internal readonly ThreadLoggingContext? ThreadContext;

    internal LoggingSourceLocalState( ThreadLoggingContext? threadContext, LoggingTypeSource? typeSource )
    {
      this.ThreadContext = threadContext;
      this.Source = typeSource;
    }
  }
}
