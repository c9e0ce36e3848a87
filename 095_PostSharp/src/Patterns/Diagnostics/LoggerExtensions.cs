using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Fluent;
using PostSharp.Patterns.Utilities;
using System;
using System.Runtime.CompilerServices;


namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Defines extension methods on the <see cref="ILogger"/> interface and on logging sources.
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// Determines whether a logging source is enabled with a given verbosity level.
        /// </summary>
        /// <typeparam name="TSource">Type of the logging source.</typeparam>
        /// <param name="loggingSource">A logging source, that is, a <see cref="LoggingActivityBuilder"/>, a <see cref="LoggingContextBuilder"/> or a <see cref="LoggingRecordBuilder"/>.</param>
        /// <param name="level">A log level.</param>
        /// <returns>
        ///   <b>true</b> if the logging source is enabled in the current logging session for the specified level, otherwise <b>false</b>.
        /// </returns>
        public static bool IsEnabled<TSource>( this TSource loggingSource, LogLevel level )
            where TSource : struct, ILoggingActivityFactory
        {
            if ( loggingSource.Logger == null )
            {
                return false;
            }

            try
            {
                return loggingSource.Logger.IsEnabled( level );
            }
            catch ( Exception exception )
            {
                loggingSource.Logger.OnInternalException( exception );

                return false;
            }
        }


        internal static LogLevel GetDefaultLevel<TSource>( this ref TSource loggingSource )
            where TSource : struct, ILoggingActivityFactory
        {
            return loggingSource.Options.Verbosity.Default ?? loggingSource.Logger.ActivityOptions.ActivityLevel;
        }


        internal static LogLevel GetExceptionLevel<TSource>( this ref TSource loggingSource )
            where TSource : struct, ILoggingActivityFactory
        {
            return loggingSource.Options.Verbosity.Exception ?? loggingSource.Logger.ActivityOptions.ExceptionLevel;
        }


        internal static TActivity OpenActivityImpl<TSource, TParameters, TActivity>(
            this ref TSource loggingSource, string text, in TParameters parameters, ref CallerInfo callerInfo,
            WriteAction<TParameters> writeAction )
            where TSource : struct, ILoggingActivityFactory
            where TActivity : ILoggingActivity, ILoggingActivityInitialize<TParameters>
        {
            if ( loggingSource.Logger == null )
            {
                return default;
            }

            try
            {
                var level = loggingSource.GetDefaultLevel();
                var logger = loggingSource.Logger;
                TActivity activity = default;

                var isEnabled = logger.IsEnabled( level );
                var hasProperties = loggingSource.Options.Properties.Count > 0;

                ILoggingContext? context;

                if ( isEnabled || hasProperties )
                {
                    context = logger.OpenActivity( loggingSource.GetOptions( in callerInfo, isHidden: !isEnabled ), in callerInfo );
                    activity.Initialize(
                        logger,
                        context,
                        isEnabled,
                        new VerbosityOptions { Default = level, Exception = loggingSource.GetExceptionLevel() },
                        text, parameters,
                        writeAction );

                    LogRecordAttributes attributes;
                    string messageName;

                    if ( loggingSource.IsSemantic )
                    {
                        attributes = LogRecordAttributes.IsSemantic;
                        messageName = text;
                    }
                    else
                    {
                        attributes = LogRecordAttributes.None;
                        messageName = null!;
                    }

                    if ( isEnabled )
                    {
                        using ( var builder = logger.GetRecordBuilder(
                            new CustomLogRecordOptions( level, LogRecordKind.CustomActivityDescription,
                                default( LoggingPropertyValueCollection ), attributes ), in callerInfo, context ) )
                        {
                            builder.BeginWriteCustomActivityDescription( messageName );
                            activity.Write( builder );
                            builder.Complete();
                        }
                    }
                }
                else
                {
                    context = null;

                    activity.Initialize(
                        logger, context, isEnabled,
                        new VerbosityOptions { Default = level, Exception = loggingSource.GetExceptionLevel() },
                        text, parameters,
                        writeAction );
                }

                return activity;
            }
            catch ( Exception exception )
            {
                loggingSource.Logger?.OnInternalException( exception );

                return default;
            }
        }

        internal static void WriteImpl<TSource, TParameters>(
            this ref TSource loggingSource,
            LogLevel level,
            string messageName,
            string? formattingString,
            in TParameters parameters,
            WriteAction<TParameters> writeAction,
            Exception? exception,
            ref CallerInfo callerInfo )
            where TSource : struct, ILoggingActivityFactory
        {
            var logger = loggingSource.Logger;
            if ( logger == null )
            {
                return;
            }

            try
            {
                var attributes = loggingSource.IsSemantic ? LogRecordAttributes.IsSemantic : LogRecordAttributes.None;

                using ( var builder =
                    logger.GetRecordBuilder(
                        new CustomLogRecordOptions( level, LogRecordKind.CustomRecord,
                            loggingSource.Options.Properties, attributes, messageName ), in callerInfo ) )
                {
                    builder.BeginWriteCustomActivityDescription( messageName );
                    writeAction( builder, formattingString, in parameters );

                    if ( exception != null )
                    {
                        builder.SetException( exception );
                    }

                    builder.Complete();
                }
            }
            catch ( Exception exception2 )
            {
                logger.OnInternalException( exception2 );
            }
        }

        private static LogActivityOptions GetOptions<TSource>( ref this TSource loggingSource, in CallerInfo callerInfo, bool isHidden = false)
            where TSource : struct, ILoggingActivityFactory
        {
            var options = loggingSource.Options;

            if ( (callerInfo.Attributes & CallerAttributes.IsAsync) != 0 )
            {
                options.IsAsync = true;
            }

            options.IsHidden = isHidden;

            return options;
        }

        private static TActivity OpenActivityText<TSource, TParameters, TActivity>(
            this ref TSource loggingSource,
            string? formattingString,
            in TParameters parameters,
            ref CallerInfo callerInfo,
            WriteAction<TParameters> writeAction )
            where TSource : struct, ILoggingActivityFactory
            where TActivity : ILoggingActivity, ILoggingActivityInitialize<TParameters>
        {
            if ( formattingString == null )
            {
                ((ILoggerExceptionHandler) loggingSource.Logger)?.OnInvalidUserCode(
                    ref callerInfo,
                    "The 'formattingString' parameter cannot be null." );

                return default;
            }

            return loggingSource.OpenActivityImpl<TSource, TParameters, TActivity>( formattingString, parameters,
                ref callerInfo,
                writeAction );
        }

        #region Properties

        /// <summary>
        /// Adds a custom property to the <see cref="LoggingContextBuilder"/>, <see cref="LoggingActivityBuilder"/>,
        /// <see cref="LoggingRecordBuilder"/>.
        /// </summary>
        /// <typeparam name="T">Type of the logging builder.</typeparam>
        /// <param name="source">A logging builder,
        /// that is, a  <see cref="LoggingContextBuilder"/>, a <see cref="LoggingActivityBuilder"/> or
        /// a <see cref="LoggingRecordBuilder"/>.</param>
        /// <param name="name">Name of the property.</param>
        /// <param name="value">Value of the property.</param>
        public static T WithProperty<T>( this T source, LoggingPropertyName name, object value )
            where T : IFluent<T, LoggingPropertyValueCollection>
        {
            if ( name.IsNull )
            {
                throw new ArgumentNullException( nameof( name ) );
            }

            if ( value == null )
            {
                return source;
            }

            var options = source.Options;
            return source.WithOptions( options.Add( name, value ) );
        }


        /// <summary>
        /// Adds a custom property to the <see cref="LoggingContextBuilder"/>, <see cref="LoggingActivityBuilder"/>,
        /// <see cref="LoggingRecordBuilder"/>.
        /// </summary>
        /// <typeparam name="T">Type of the logging builder.</typeparam>
        /// <param name="source">A logging builder,
        /// that is, a  <see cref="LoggingContextBuilder"/>, a <see cref="LoggingActivityBuilder"/> or
        /// a <see cref="LoggingRecordBuilder"/>.</param>
        /// <param name="name">Name of the property.</param>
        /// <param name="value">Value of the property.</param>
        public static T WithProperty<T>( this T source, string name, object value )
            where T : IFluent<T, LoggingPropertyValueCollection>
        {
            if ( string.IsNullOrEmpty( name ) )
            {
                throw new ArgumentNullException( nameof( name ) );
            }

            if ( value == null )
            {
                return source;
            }

            var options = source.Options;
            return source.WithOptions( options.Add( name, value ) );
        }


        /// <summary>
        /// Sets the default level enabled with the <see cref="LoggingContextBuilder"/>,
        /// <see cref="LoggingActivityBuilder"/>, <see cref="LoggingRecordBuilder"/>.
        /// </summary>
        /// <typeparam name="T">Type of the logging builder.</typeparam>
        /// <param name="source">A logging builder, that is, a  <see cref="LoggingContextBuilder"/>,
        /// a <see cref="LoggingActivityBuilder"/> or a <see cref="LoggingRecordBuilder"/>.</param>
        /// <param name="level">A log verbosity level.</param>
        public static T WithLevel<T>( this T source, LogLevel level ) where T : IFluent<T, VerbosityOptions>
        {
            var options = source.Options;
            options.Default = level;
            return source.WithOptions( options );
        }


        /// <summary>
        /// Sets the exception level enabled with the <see cref="LoggingContextBuilder"/>,
        /// <see cref="LoggingActivityBuilder"/>, <see cref="LoggingRecordBuilder"/>.
        /// </summary>
        /// <typeparam name="T">Type of the logging builder.</typeparam>
        /// <param name="source">A logging builder, that is, a  <see cref="LoggingContextBuilder"/>,
        /// a <see cref="LoggingActivityBuilder"/> or a <see cref="LoggingRecordBuilder"/>.</param>
        /// <param name="level">A log verbosity level.</param>
        public static T WithExceptionLevel<T>( this T source, LogLevel level ) where T : IFluent<T, VerbosityOptions>
        {
            var options = source.Options;
            options.Exception = level;
            return source.WithOptions( options );
        }

        /// <summary>
        /// Converts the current logger to a <see cref="Nullable{T}"/> type if this logger is enabled.
        /// </summary>
        /// <param name="logger">The logger being converted.</param>
        /// <returns><see cref="Nullable{T}"/> version of <paramref name="logger"/> if it is enabled,
        /// <c>null</c> otherwise.</returns>
        public static T? EnabledOrNull<T>( this T logger )
            where T : struct, ILoggingActivityFactory
        {
            return logger.IsEnabled( logger.GetDefaultLevel() ) ? (T?) logger : null;
        }
        #endregion
    }
}
