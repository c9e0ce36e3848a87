using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace PostSharp.Extensibility.BuildTimeLogging
{
    /// <summary>
    /// Logger of one category of the weaver's build-time trace. The host enables categories
    /// (<see cref="Initialize"/>); code keeps a logger only for the enabled ones (<see cref="WhenLoggerEnabled"/>)
    /// and writes through it with <c>?.</c>, so that disabled categories cost nothing. Lines go to
    /// <see cref="Trace"/>, under the category name.
    /// </summary>
    public sealed class BuildTimeLogger
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, BuildTimeLogger> enabledLoggers = new Dictionary<string, BuildTimeLogger>( StringComparer.OrdinalIgnoreCase );
        private static readonly Dictionary<string, List<Action<BuildTimeLogger>>> waiting = new Dictionary<string, List<Action<BuildTimeLogger>>>( StringComparer.OrdinalIgnoreCase );

        private BuildTimeLogger( string category )
        {
            this.Category = category;
        }

        public string Category { get; }

        /// <summary>
        /// Enables categories; the code waiting for them (<see cref="WhenLoggerEnabled"/>) gets their logger.
        /// </summary>
        public static void Initialize( IEnumerable<string> categories )
        {
            List<KeyValuePair<BuildTimeLogger, List<Action<BuildTimeLogger>>>> callbacks = new List<KeyValuePair<BuildTimeLogger, List<Action<BuildTimeLogger>>>>();

            lock ( sync )
            {
                foreach ( string category in categories )
                {
                    if ( enabledLoggers.ContainsKey( category ) )
                        continue;

                    BuildTimeLogger logger = new BuildTimeLogger( category );
                    enabledLoggers.Add( category, logger );

                    List<Action<BuildTimeLogger>> actions;
                    if ( waiting.TryGetValue( category, out actions ) )
                    {
                        waiting.Remove( category );
                        callbacks.Add( new KeyValuePair<BuildTimeLogger, List<Action<BuildTimeLogger>>>( logger, actions ) );
                    }
                }
            }

            foreach ( KeyValuePair<BuildTimeLogger, List<Action<BuildTimeLogger>>> callback in callbacks )
            {
                foreach ( Action<BuildTimeLogger> action in callback.Value )
                    action( callback.Key );
            }
        }

        /// <summary>
        /// Calls <paramref name="action"/> with the logger of a category as soon as the category is enabled (at once
        /// when it already is).
        /// </summary>
        public static void WhenLoggerEnabled( string category, Action<BuildTimeLogger> action )
        {
            BuildTimeLogger logger;
            lock ( sync )
            {
                if ( !enabledLoggers.TryGetValue( category, out logger ) )
                {
                    List<Action<BuildTimeLogger>> actions;
                    if ( !waiting.TryGetValue( category, out actions ) )
                    {
                        actions = new List<Action<BuildTimeLogger>>();
                        waiting.Add( category, actions );
                    }

                    actions.Add( action );
                    return;
                }
            }

            action( logger );
        }

        /// <summary>
        /// Gets the logger of a category, or <c>null</c> when the category is not enabled.
        /// </summary>
        public static BuildTimeLogger GetLogger( string category )
        {
            lock ( sync )
            {
                BuildTimeLogger logger;
                enabledLoggers.TryGetValue( category, out logger );
                return logger;
            }
        }

        public void WriteLine( string message )
        {
            Trace.WriteLine( message, this.Category );
        }

        public void WriteLine( string format, params object[] args )
        {
            this.WriteLine( args == null || args.Length == 0 ? format : string.Format( CultureInfo.InvariantCulture, format, args ) );
        }

        /// <summary>
        /// Writes the start of an activity and, when the returned object is disposed, its end with its duration.
        /// </summary>
        public IDisposable Activity( string name )
        {
            this.WriteLine( name + ": starting." );
            return new ActivityScope( this, name );
        }

        /// <summary>
        /// Same as <see cref="Activity(string)"/>, the activity's name formatted from its arguments.
        /// </summary>
        public IDisposable Activity<T1>( string format, T1 arg1 )
        {
            return this.Activity( string.Format( CultureInfo.InvariantCulture, format, arg1 ) );
        }

        public IDisposable Activity<T1, T2>( string format, T1 arg1, T2 arg2 )
        {
            return this.Activity( string.Format( CultureInfo.InvariantCulture, format, arg1, arg2 ) );
        }

        private sealed class ActivityScope : IDisposable
        {
            private readonly BuildTimeLogger logger;
            private readonly string name;
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            private bool disposed;

            public ActivityScope( BuildTimeLogger logger, string name )
            {
                this.logger = logger;
                this.name = name;
            }

            public void Dispose()
            {
                if ( this.disposed )
                    return;

                this.disposed = true;
                this.logger.WriteLine( "{0}: completed in {1} ms.", this.name, this.stopwatch.ElapsedMilliseconds );
            }
        }
    }

    /// <summary>
    /// Loggers of the categories about the machine's environment (the .NET platform and strong naming).
    /// </summary>
    public static class EnvironmentTrace
    {
        public static BuildTimeLogger Platform;
        public static BuildTimeLogger StrongName;

        static EnvironmentTrace()
        {
            BuildTimeLogger.WhenLoggerEnabled( "Platform", l => Platform = l );
            BuildTimeLogger.WhenLoggerEnabled( "StrongName", l => StrongName = l );
        }
    }
}
