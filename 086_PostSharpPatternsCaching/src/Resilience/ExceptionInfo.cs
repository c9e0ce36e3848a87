using PostSharp.Patterns.Caching.Implementation;
using PostSharp.Patterns.Diagnostics;
using System;

namespace PostSharp.Patterns.Caching.Resilience;

/// <summary>
/// Gets the information being passed to <see cref="M:PostSharp.Patterns.Caching.Resilience.IExceptionHandlingPolicy.OnExceptionAsync(PostSharp.Patterns.Caching.Resilience.ExceptionInfo,System.Threading.CancellationToken)" />.
/// </summary>
public sealed class ExceptionInfo
{
    /// <summary>Gets the exception that was thrown.</summary>
    public Exception Exception { get; }

    /// <summary>
    /// Gets the <see cref="T:PostSharp.Patterns.Diagnostics.Logger" /> targeted by the caching framework among trusted loggers.
    /// </summary>
    public Logger Logger { get; }

    /// <summary>Gets the kind of operation in which the exception was thrown.</summary>
    public OperationKind OperationKind { get; }

    /// <summary>Gets the key</summary>
    public string? Key { get; }

    public CacheItem? CacheItem { get; }

    internal ExceptionInfo(
      Exception exception,
      Logger logger,
      OperationKind operationKind,
      string? key,
      CacheItem? cacheItem)
    {
      this.Exception = exception;
      this.Logger = logger;
      this.OperationKind = operationKind;
      this.Key = key;
      this.CacheItem = cacheItem;
    }
}
