/*
 * Forwards events from System.Diagnostics DiagnosticListener instances into PostSharp logging. The
 * outer class subscribes to DiagnosticListener.AllListeners and creates one Observer for each
 * listener whose name was configured, or for every listener in follow-all mode. Each Observer
 * subscribes to its listener's events. A followed "X.Start" event opens a log activity through the
 * filter registered for X and parks it in a weak table under a correlation key, and the matching
 * "X.Stop" event resumes and closes it. Other enabled events become one semantic message.
 * FollowActivity must be called before Subscribe, and Dispose ends every Observer subscription.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Custom.Messages;
using PostSharp.Patterns.Diagnostics.Options;
using PostSharp.Patterns.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.Adapters.DiagnosticSource
{
    /// <summary>
    /// An <see cref="IObserver{T}"/> of <see cref="DiagnosticListener"/>
    /// that observes <see cref="DiagnosticListener"/>s such as "Microsoft.AspNetCore" from the module
    /// "System.Diagnostics.DiagnosticSource" and forwards messages to a <see cref="LogSource"/>.
    /// </summary>
    public sealed class DiagnosticSourceCollectingListener : IObserver<DiagnosticListener>, IDisposable
    {
        private readonly LogLevel logLevel;
        private readonly bool followAll;
        /// <summary>
        /// Ordinal comparer, so listener names must match exactly, including case.
        /// </summary>
        private readonly HashSet<string> listenersToFollow = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds each followed base name together with its ".Start" and ".Stop" forms, so one
        /// Contains call in IsEnabled admits all three event names.
        /// </summary>
        private readonly HashSet<string> activitiesToFollow = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One Observer per DiagnosticListener, keyed by the listener instance.
        /// </summary>
        private readonly ConcurrentDictionary<DiagnosticListener, Observer> observers = new ConcurrentDictionary<DiagnosticListener, Observer>();
        /// <summary>
        /// Keyed by the base activity name without suffix, as produced by TrimEnd in the Observer.
        /// </summary>
        private readonly Dictionary<string, IDiagnosticSourceActivityFilter> filters = new Dictionary<string, IDiagnosticSourceActivityFilter>();

        /// <summary>
        /// Set by Dispose so that listeners reported afterwards through OnNext get no Observer.
        /// </summary>
        private bool disposing;
        private bool subscribed;

        /// <summary>
        /// Initializes a new <see cref="DiagnosticSourceCollectingListener"/>.
        /// </summary>
        /// <param name="listenersToFollow">List of <see cref="DiagnosticListener"/> names to follow.</param>
        /// <param name="logLevel">Level of logging at which the messages that have no explicit level should be written.</param>
        public DiagnosticSourceCollectingListener( string[] listenersToFollow, LogLevel logLevel = LogLevel.Debug )
        {
            this.logLevel = logLevel;

            // A null array leaves the set empty, and because followAll stays false here, no
            // listener is observed.
            if ( listenersToFollow != null )
            {
                foreach ( var listenersToFollowElement in listenersToFollow )
                {
                    this.listenersToFollow.Add( listenersToFollowElement );
                }
            }
        }

        /// <summary>
        /// Initializes a new <see cref="DiagnosticSourceCollectingListener"/> that observes all sources.
        /// </summary>
        /// <param name="logLevel">Level of logging at which the messages that have no explicit level should be written.</param>
        public DiagnosticSourceCollectingListener( LogLevel logLevel = LogLevel.Debug )
        {
            this.logLevel = logLevel;
            // Makes both the listener-name check in OnNext and the event-name check in IsEnabled
            // accept everything.
            this.followAll = true;
        }


        /// <summary>
        /// Specifies a <see cref="DiagnosticSource"/> name that should be reported as a group of start/stop messages. This method,
        /// if invoked, must be invoked before <see cref="Subscribe"/> is called.
        /// </summary>
        /// <param name="activityName">Name of the <see cref="DiagnosticSource"/>.</param>
        /// <param name="filter">Filter used to open and close log activities.</param>
        public void FollowActivity( [Required] string activityName, IDiagnosticSourceActivityFilter filter = null )
        {
            this.CheckNotSubscribed();

            // For "A.B" this adds "A.B", "A.B.Start" and "A.B.Stop".
            activitiesToFollow.Add( activityName );
            activitiesToFollow.Add( activityName + ".Start" );
            activitiesToFollow.Add( activityName + ".Stop" );

            // Dictionary.Add throws on a repeated activityName, so each name can be followed only
            // once; without a filter the default one uses this listener's level.
            this.filters.Add( activityName, filter ?? new DefaultFilter( this.logLevel ) );
        }

        private void CheckNotSubscribed()
        {
            if ( this.subscribed )
            {
                throw new InvalidOperationException( "Cannot call this method after Subscribe has been called." );
            }
        }

        /// <summary>
        /// Starts to observe <see cref="DiagnosticListener"/>s for which the name was configured in the constructor.
        /// </summary>
        public void Subscribe()
        {
            // A second Subscribe throws here, so AllListeners is never subscribed twice by the
            // same instance.
            this.CheckNotSubscribed();
            this.subscribed = true;
            // AllListeners reports listeners that already exist as well as ones created later,
            // each through OnNext.
            DiagnosticListener.AllListeners.Subscribe( this );
        }

        /// <summary>
        /// Stops observation.
        /// </summary>
        public void Dispose()
        {
            // Raised before the observers are torn down so that OnNext stops adding new ones.
            this.disposing = true;

            foreach ( var observerPair in this.observers )
            {
                observerPair.Value.Dispose();
            }

            this.observers.Clear();
        }

        void IObserver<DiagnosticListener>.OnCompleted() { }

        void IObserver<DiagnosticListener>.OnError( Exception error ) { }

        void IObserver<DiagnosticListener>.OnNext( DiagnosticListener listener )
        {
            if ( this.disposing )
            {
                return;
            }

            // Matching is by listener Name against the ordinal set filled by the constructor.
            if ( this.followAll || this.listenersToFollow.Contains( listener.Name ) )
            {
                this.observers.GetOrAdd( listener, l => new Observer( this, l ) );
            }
        }

        /// <summary>
        /// Receives the name/payload pairs written to one DiagnosticListener and turns them into
        /// log messages or log activities.
        /// </summary>
        private class Observer : IObserver<KeyValuePair<string, object>>, IDisposable
        {
            private readonly DiagnosticSourceCollectingListener parent;
            private readonly IDisposable subscription;
            /// <summary>
            /// Maps a correlation key, compared by reference, to its open log activity; entries do
            /// not keep the key alive, so a Start with no Stop is dropped once its key is
            /// collected.
            /// </summary>
            private readonly ConditionalWeakTable<object, ILogActivity> activityMap = new ConditionalWeakTable<object, ILogActivity>();

            public Observer( DiagnosticSourceCollectingListener parent, DiagnosticListener listener )
            {
                this.parent = parent;
                // Passing IsEnabled as the predicate lets event producers that check IsEnabled
                // skip writing events that no one follows.
                this.subscription = listener.Subscribe( this, this.IsEnabled );
            }

            private bool IsEnabled( string s )
            {
                // In follow-all mode every event name passes; otherwise only names added by
                // FollowActivity pass.
                return this.parent.followAll || this.parent.activitiesToFollow.Contains( s );
            }

            public void OnCompleted() { }

            private LogLevelSource GetLogger( string name )
            {
                // Logger names come from the event name, and all of them use the parent's default
                // level.
                return LogSource.Get( name ).WithLevel( this.parent.logLevel );
            }

            void IObserver<KeyValuePair<string, object>>.OnError( Exception error ) { }

            void IObserver<KeyValuePair<string, object>>.OnNext( KeyValuePair<string, object> value )
            {
                // Checked again because a producer may call Write without first asking IsEnabled.
                if ( !this.IsEnabled( value.Key ) )
                {
                    return;
                }

                // Suffixes are tested before the plain-message branch, so "A.B.Start" becomes
                // OnActivityStart("A.B").
                if ( value.Key.EndsWith( ".Start", StringComparison.Ordinal ) )
                {
                    this.OnActivityStart( TrimEnd( value.Key, ".Start" ), value.Value );
                }
                else if ( value.Key.EndsWith( ".Stop", StringComparison.Ordinal ) )
                {
                    this.OnActivityStop( TrimEnd( value.Key, ".Stop" ), value.Value );
                }
                else
                {
                    // DottedNameHelper divides the event name into the logger name and the message
                    // name.
                    DottedNameHelper.Split( value.Key, out var activityName, out string loggerName );

                    var logger = this.GetLogger( loggerName );
                    var message = CreateMessage( activityName, value.Value );
                    // The raw payload is passed to the write options as well as into the message.
                    var options = new WriteMessageOptions( value.Value );
                    logger.Write( ref message, ref options );
                }
            }

            /// <summary>
            /// Removes the suffix only when it is present; for example, "A.B.Stop" with ".Stop"
            /// gives "A.B", and other strings are returned unchanged.
            /// </summary>
            private static string TrimEnd( string s, string suffix )
            {
                if ( !s.EndsWith( suffix, StringComparison.Ordinal ) )
                {
                    return s;
                }
                else
                {
                    return s.Substring( 0, s.Length - suffix.Length );
                }
            }

            private void OnActivityStart( string sourceName, object value )
            {
                // In follow-all mode, Start events of activities never passed to FollowActivity
                // reach this point and are dropped here.
                if ( !this.parent.filters.TryGetValue( sourceName, out var filter ) )
                {
                    return;
                }

                if ( !filter.TryGetCorrelationKey( value, out var key ) )
                {
                    return;
                }

                // The opened activity is attributed to this listener type, not to the code that
                // raised the event.
                CallerInfo callerInfo = new CallerInfo( typeof( DiagnosticSourceCollectingListener ) );

                DottedNameHelper.Split( sourceName, out var activityName, out var loggerName );

                var logActivity = filter.OpenActivity( this.GetLogger( loggerName ), activityName, ref callerInfo, value );

                if ( logActivity != null )
                {
                    // The activity stays suspended while it waits for its Stop event;
                    // OnActivityStop resumes it before closing it.
                    logActivity.Suspend();
                    // ConditionalWeakTable.Add throws if the key is already mapped, for example
                    // when a second Start arrives with the same key before the first Stop.
                    this.activityMap.Add( key, logActivity );
                }
            }

            private void OnActivityStop( string sourceName, object value )
            {
                if ( !this.parent.filters.TryGetValue( sourceName, out var filter ) )
                {
                    return;
                }

                if ( !filter.TryGetCorrelationKey( value, out var key ) )
                {
                    return;
                }

                // A Stop with no stored Start is ignored, such as when OpenActivity returned null
                // or the Start came before subscription.
                if ( !this.activityMap.TryGetValue( key, out var logActivity ) )
                {
                    return;
                }

                logActivity.Resume();
                filter.CloseActivity( logActivity, value );
                // Removed after closing so the same key can be used by a later Start.
                this.activityMap.Remove( key );
            }

            public void Dispose()
            {
                this.subscription?.Dispose();
            }

            private static IMessage CreateMessage( string operationName, object value )
            {
                // Builds a semantic message named after the operation, with a single "Value"
                // property that holds the payload.
                return SemanticMessageBuilder.Semantic<object>( operationName, "Value", value );
            }
        }

        /// <summary>
        /// Correlates Start and Stop through the ambient Activity.Current and logs the payload as
        /// the "Value" property.
        /// </summary>
        private class DefaultFilter : IDiagnosticSourceActivityFilter
        {
            private LogLevel level;

            public DefaultFilter( LogLevel level )
            {
                this.level = level;
            }

            public bool TryGetCorrelationKey( object message, out object correlationKey )
            {
                // Start and Stop are paired only if the same Activity is current when each event
                // is raised; when none is current, this throws rather than returning false.
                correlationKey = Activity.Current;

                if ( Activity.Current == null )
                {
                    throw new NotSupportedException( "A custom implementation of IDiagnosticSourceActivityFilter must be provided." );
                }
                else
                {
                    return true;
                }
            }

            public void CloseActivity( ILogActivity activity, object message )
            {
                // The outcome is written at the level recorded by the most recent OpenActivity on
                // this filter.
                activity.SetOutcome( this.level, SemanticMessageBuilder.Semantic<object>( null, "Value", message ), null, new CloseActivityOptions( message ) );
            }

            public ILogActivity OpenActivity( LogLevelSource logSource, string activityName, ref CallerInfo callerInfo, object message )
            {
                // Keeps the logger's level so that CloseActivity reports the outcome at the same
                // level.
                this.level = logSource.Level;

                return logSource.OpenActivity(
                    SemanticMessageBuilder.Semantic<object>( activityName, "Value", message ),
                    new OpenActivityOptions( message ),
                    ref callerInfo );
            }
        }
    }
}
