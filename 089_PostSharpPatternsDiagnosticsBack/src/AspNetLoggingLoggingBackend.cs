/*
 * Logging backend that routes records to Microsoft.Framework.Logging. It creates categories that
 * each hold an ILogger and record builders that write to those loggers, and it hands one shared
 * options object to both.
 */
using System;
using PostSharp.Patterns.Diagnostics.Backends.Text;
using Microsoft.Framework.Logging;

namespace PostSharp.Patterns.Diagnostics.Backends.AspNetLogging
{
  /// <summary>
  /// Represents an implementation of a logging backend writing records to <b>Microsoft.Framework.Logging</b>.
  /// </summary>
  public class AspNetLoggingLoggingBackend : TextLoggingBackend
  {
    public ILoggerFactory LoggerFactory { get; private set; }

    /// <summary>
    /// The same instance is passed to every category and returned as the text options. A category
    /// reads CreateLogger only in its constructor, so later changes reach only categories created
    /// afterwards.
    /// </summary>
    public AspNetFormattingOptions FormattingOptions { get; } = new AspNetFormattingOptions();


    public AspNetLoggingLoggingBackend()
    {
      this.LoggerFactory = new LoggerFactory();
    }

    public AspNetLoggingLoggingBackend( ILoggerFactory loggerFactory)
    {
      this.LoggerFactory = loggerFactory;

    }

    protected override LoggingCategory CreateCategory( LoggingCategoryNamespace parent, string role, Type type )
    {
      return new AspNetLoggingLoggingCategory( parent, this.LoggerFactory, role, type, this.FormattingOptions );
    }

    /// <summary>
    /// Creates a new builder on each call, bound to this backend.
    /// </summary>
    public override LogRecordBuilder CreateRecordBuilder()
    {
      return new AspNetRecordBuilder( this );
    }

    protected override TextFormattingOptions GetTextFormattingOptions()
    {
      return this.FormattingOptions;
    }
  }
}
