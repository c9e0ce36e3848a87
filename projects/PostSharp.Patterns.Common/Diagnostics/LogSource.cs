using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Utilities;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// The entry point of the manual logging API: a source of records of a role and a type (or a source name). Its
    /// properties (<see cref="Debug"/>, <see cref="Error"/>, ..., <see cref="WithLevel"/>) give a
    /// <see cref="LogLevelSource"/> that writes messages and opens activities. The records go to the logger factory
    /// registered in the <see cref="ServiceLocator"/> (the logging backend once the logging library is initialized).
    /// </summary>
    public sealed class LogSource
    {
        private static readonly ConcurrentDictionary<string, LogSource> sources = new ConcurrentDictionary<string, LogSource>();
        private static int factoryVersion;

        private readonly LogLevelSource[] levelSources = new LogLevelSource[(int) LogLevel.Critical + 1];
        private ILogger3 logger;
        private int loggerFactoryVersion = -1;

        static LogSource()
        {
            ServiceLocator.ServiceRegistered += ( sender, args ) =>
            {
                if ( args.ServiceType == typeof(ILoggerFactoryProvider) || args.ServiceType == typeof(ILoggerFactory) )
                {
                    Interlocked.Increment( ref factoryVersion );
                }
            };
        }

        private LogSource( string role, Type sourceType, string sourceName )
        {
            this.Role = role;
            this.SourceType = sourceType;
            this.SourceName = sourceName ?? sourceType?.FullName;

            for ( var i = 0; i < this.levelSources.Length; i++ )
            {
                this.levelSources[i] = new LogLevelSource( this, (LogLevel) i );
            }
        }

        /// <summary>
        /// Gets the source of the type that calls this method, in the <c>Custom</c> role.
        /// </summary>
        [MethodImpl( MethodImplOptions.NoInlining )]
        public static LogSource Get()
        {
            var type = new StackFrame( 1, false ).GetMethod()?.DeclaringType;

            return type != null ? Get( type ) : Get( "Default" );
        }

        /// <summary>
        /// Gets the source of a type.
        /// </summary>
        public static LogSource Get( Type type, string role = LoggingRoles.Custom )
        {
            if ( type == null )
            {
                throw new ArgumentNullException( nameof(type) );
            }

            if ( role == null )
            {
                throw new ArgumentNullException( nameof(role) );
            }

            return sources.GetOrAdd( role + "|T|" + type.AssemblyQualifiedName, _ => new LogSource( role, type, null ) );
        }

        /// <summary>
        /// Gets the source of a name, e.g. a dotted name like <c>MyApp.Billing</c>.
        /// </summary>
        public static LogSource Get( string sourceName, string role = LoggingRoles.Custom )
        {
            if ( string.IsNullOrEmpty( sourceName ) )
            {
                throw new ArgumentNullException( nameof(sourceName) );
            }

            if ( role == null )
            {
                throw new ArgumentNullException( nameof(role) );
            }

            return sources.GetOrAdd( role + "|N|" + sourceName, _ => new LogSource( role, null, sourceName ) );
        }

        public string Role { get; }

        /// <summary>
        /// Gets the type of the source, or <c>null</c> for a source created from a name.
        /// </summary>
        public Type SourceType { get; }

        public string SourceName { get; }

        /// <summary>
        /// Gets the logger that receives the records; it changes when another logger factory is registered.
        /// </summary>
        public ILogger3 Logger
        {
            get
            {
                var version = Volatile.Read( ref factoryVersion );

                if ( this.loggerFactoryVersion != version || this.logger == null )
                {
                    this.logger = this.CreateLogger();
                    this.loggerFactoryVersion = version;
                }

                return this.logger;
            }
        }

        private ILogger3 CreateLogger()
        {
            var factoryProvider = ServiceLocator.GetService<ILoggerFactoryProvider>() as ILoggerFactoryProvider3
                                  ?? TraceSourceLoggerFactory.Instance;
            var factory = factoryProvider.GetLoggerFactory3( this.Role );

            return this.SourceType != null ? factory.GetLogger( this.SourceType ) : factory.GetLogger( this.SourceName );
        }

        public LogLevelSource Trace => this.levelSources[(int) LogLevel.Trace];

        public LogLevelSource Debug => this.levelSources[(int) LogLevel.Debug];

        public LogLevelSource Info => this.levelSources[(int) LogLevel.Info];

        public LogLevelSource Warning => this.levelSources[(int) LogLevel.Warning];

        public LogLevelSource Error => this.levelSources[(int) LogLevel.Error];

        public LogLevelSource Critical => this.levelSources[(int) LogLevel.Critical];

        /// <summary>
        /// Gets the level of ordinary messages and activities (<see cref="LogLevel.Debug"/>).
        /// </summary>
        public LogLevelSource Default => this.Debug;

        /// <summary>
        /// Gets the source of a level.
        /// </summary>
        public LogLevelSource WithLevel( LogLevel level )
        {
            if ( level < LogLevel.None || level > LogLevel.Critical )
            {
                throw new ArgumentOutOfRangeException( nameof(level) );
            }

            return this.levelSources[(int) level];
        }

        /// <summary>
        /// Gets whether records of a level are written in the current context.
        /// </summary>
        public bool IsEnabled( LogLevel level ) => this.WithLevel( level ).IsEnabled;

        public override string ToString() => $"LogSource Role={this.Role}, Source={this.SourceName}";
    }
}
