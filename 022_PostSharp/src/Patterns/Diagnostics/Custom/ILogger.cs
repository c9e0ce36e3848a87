using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Custom
{
    /// <summary>
    /// Provides logger factories.
    /// </summary>
    [Obsolete("Use ILoggerFactoryProvider3")]
    public interface ILoggerFactoryProvider
    {
        /// <summary>
        /// Gets the logger factory, i.e. the object used to create loggers (<see cref="ILogger3" />) for this role.
        /// </summary>
        /// <param name="role">Logging role.</param>
        /// <returns>Factory of the current range.</returns>
        ILoggerFactory2 GetLoggerFactory( string role );
    }

    public interface ILoggerFactoryProvider3 : ILoggerFactoryProvider
    {
        /// <summary>
        /// Gets the logger factory, i.e. the object used to create loggers (<see cref="ILogger3" />) for this role.
        /// </summary>
        /// <param name="role">Logging role.</param>
        /// <returns>Factory of the current range.</returns>
        ILoggerFactory3 GetLoggerFactory3( string role );
    }



    /// <summary>
    /// Represents a logger, writes formatted messages to the underlying storage.
    /// </summary>
    public interface ILogger2 : ILogger, ILoggerExceptionHandler
    {
        /// <summary>
        /// Gets the logger factory that has created the current logger.
        /// </summary>
        [Obsolete("Use ILogger3.Factory")]
        ILoggerFactory2 Factory { get; }

        IContextLocalLogger  GetContextLocalLogger();

        /// <summary>
        /// Gets the current logging context.
        /// </summary>
        ILoggingContext CurrentContext { get; }
    }

    /// <summary>
    /// Represents a logger, writes formatted messages to the underlying storage.
    /// </summary>
    public interface ILogger3 : ILogger2
    {
        /// <summary>
        /// Gets the logger factory that has created the current logger.
        /// </summary>
        new ILoggerFactory3 Factory { get; }

        (IContextLocalLogger Instance, bool CanCache) GetContextLocalLogger( LogLevel level );
    }

    /// <summary>
    /// A component of <see cref="ILogger"/> that handles internal and invalid-user code exception.
    /// </summary>
    public interface ILoggerExceptionHandler
    {
        /// <summary>
        /// Handles a part of user code failing to validate.
        /// </summary>
        /// <param name="callerInfo">An object containing information about the caller.</param>
        /// <param name="format">A format to be reported, or <c>null</c> it an internal exception has occured.</param>
        /// <param name="args">A list of arguments that should be formatted before being appended to the report.</param>
        void OnInvalidUserCode( ref CallerInfo callerInfo, string format, params object[] args );

        /// <summary>
        /// Handles an internal exception.
        /// </summary>
        /// <param name="exception">The exception to be processed.</param>
        void OnInternalException( Exception exception );
    }

    /// <summary>
    /// Represents a logger factory that provides access to <see cref="ILogger3"/> objects.
    /// </summary>
    [Obsolete("Use ILoggerFactoryProvider3")]
    public interface ILoggerFactory
    {
        /// <summary>
        /// Gets a logger for a given logging role and a given type.
        /// </summary>
        /// <param name="role">Logging role.</param>
        /// <param name="type">Type.</param>
        /// <returns>A logger of the role <paramref name="role"/> and the type <paramref name="type" />.</returns>
        ILogger GetLogger( string role, Type type );

    }


    [Obsolete("Use ILoggerFactory3")]
    public interface ILoggerFactory2
    {
        [Obsolete( "Use ILoggerFactory3.GetLogger")]
        ILogger2 GetLogger( Type type );
    }




    public interface ILoggerFactory3 : ILoggerFactory2
    {
        new ILogger3 GetLogger( Type type );

        /// <summary>
        /// Gets a logger for a given source name. 
        /// </summary>
        /// <param name="sourceName">The source name, e.g. "Component.User" or "PostSharp.User".</param>
        ILogger3 GetLogger( string sourceName );
    }






    public interface ILoggingPropertyVisitor<TState>
    {
        void Visit<TValue>( string name, TValue value, in LoggingPropertyOptions options, ref TState state );
    }



    internal interface ITransactionAwareContextLocalLogger
    {
        void ApplyTransactionRequirements( ref OpenActivityOptions options );
    }
}
