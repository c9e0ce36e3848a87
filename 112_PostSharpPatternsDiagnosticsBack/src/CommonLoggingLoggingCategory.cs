/*
 * Binds one type's logging category to a Common.Logging logger and reports whether a level is
 * enabled by asking that logger. The logger is created once, in the constructor, through the
 * options' CreateLogger factory.
 */
using Common.Logging;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.CommonLogging
{
	public class CommonLoggingLoggingCategory : LoggingTypeSource
	{
		protected internal ILog Logger { get; private set; }

		public CommonLoggingLoggingCategory(LoggingNamespaceSource parent, Type type,
			CommonLoggingFormattingOptions formattingOptions)
			: base( parent, type.FullName, type )
		{
			// The factory receives this category after the base constructor has run, so its Role
			// is available, but Logger is still null at that point.
			Logger = formattingOptions.CreateLogger(this);
		}

		protected override bool IsBackendEnabled(LogLevel level)
		{
			switch (level)
			{
				case LogLevel.None:
					return false;
				case LogLevel.Trace:
					return Logger.IsTraceEnabled;
				case LogLevel.Debug:
					return Logger.IsDebugEnabled;
				case LogLevel.Info:
					return Logger.IsInfoEnabled;
				case LogLevel.Warning:
					return Logger.IsWarnEnabled;
				case LogLevel.Error:
					return Logger.IsErrorEnabled;
				// Critical maps to Common.Logging's Fatal level; None and any unlisted level
				// report disabled.
				case LogLevel.Critical:
					return Logger.IsFatalEnabled;
				default:
					return false;
			}
		}
	}
}
