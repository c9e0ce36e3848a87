using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Custom.Messages;
using static PostSharp.Patterns.Diagnostics.SemanticMessageBuilder;
using static PostSharp.Patterns.Diagnostics.FormattedMessageBuilder;

namespace PostSharp.Patterns.Diagnostics.Transactions.Model
{
    /// <summary>
    /// Static methods that are available in <see cref="TransactionPolicy"/> expressions.
    /// </summary>
    public static class TransactionPolicyExpressionFunctions
    {
        private static readonly LogSource logSource = LogSource.Get( typeof(TransactionPolicyExpressionFunctions), "Meta" );
        private static readonly ConcurrentDictionary<string, double> lastRequests = new ConcurrentDictionary<string, double>( StringComparer.OrdinalIgnoreCase );
        private static readonly ConcurrentDictionary<string, Regex> compiledRegexes = new ConcurrentDictionary<string, Regex>();
        private static readonly TimeSpan cleanUpAge = TimeSpan.FromHours( 60 );
        private static readonly object cleanTimerInitializeLock = new object();
        private static readonly ThreadLocal<Random> random = new ThreadLocal<Random>( () => new Random() ); 
        
        private static volatile Timer cleanTimer;


        private static void InitializeCleanTimer()
        {
            if ( cleanTimer == null )
            {
                lock ( cleanTimerInitializeLock )
                {
                    if ( cleanTimer == null )
                    {
                        cleanTimer = new Timer( OnCleanTimerTick ); 
                        int period = (int) (cleanUpAge.TotalMilliseconds / 4) ;
                        cleanTimer.Change( period, period );
                    }
                }
            }
        }

        private static void OnCleanTimerTick( object state )
        {
            using ( var activity = logSource.Default.OpenActivity( Semantic( "Clean" ) ) )
            {
                try
                {
                    double minimumTime = LoggingServices.CurrentTimestamp - cleanUpAge.TotalMilliseconds;

                    foreach ( var request in lastRequests )
                    {
                        if ( request.Value < minimumTime )
                        {
                            logSource.Default.Write( Semantic( "RemovingLastRequest", "Name", request.Key ) );
                            double oldTimestamp;
                            if ( lastRequests.TryRemove( request.Key, out oldTimestamp ) && oldTimestamp > request.Value )
                            {
                                // Oops, someone has updated the value in the interval. Restore it.
                                logSource.Default.Write( Semantic( "WriteBackLastRequest", "Name", request.Key ) );
                                lastRequests.TryAdd( request.Key, oldTimestamp );
                            }
                        }
                    }

                    activity.SetSuccess();
                }
                catch ( Exception e )
                {
                    activity.SetException( e );
                }
            }
        }

        /// <summary>
        /// A strategy that returns <c>true</c> if input is not null and the value of <paramref name="input"/> matches
        /// the regular expression <paramref name="pattern"/>.
        /// </summary>
        /// <param name="input">Input string.</param>
        /// <param name="pattern">Regular expression, such as <c>"^https?://.*"</c>.</param>
        public static bool Matches( string input, string pattern )
        {
            using ( var activity = logSource.Default.OpenActivity( Semantic( "Matches", "Input", input, "Pattern", pattern ) ) )
            {
                try
                {
                    if ( input == null || pattern == null )
                    {
                        activity.SetResult( false );
                        return false;
                    }

                    Regex regex = compiledRegexes.GetOrAdd( pattern, p => new Regex( p, RegexOptions.Compiled | RegexOptions.IgnoreCase ) );
                    var result = regex.IsMatch( input );

                    activity.SetResult( result );
                    return result;
                }
                catch ( Exception e )
                {
                    activity.SetException( e );
                    throw;
                }
            }
        }

        /// <summary>
        /// A strategy that returns 
        /// <c>true</c> if there is some time interval of <paramref name="seconds"/> seconds in the
        /// current second, such that the time interval begins at 
        /// nearest time such that `totalseconds = seconds * k`.
        /// For example, if the value of <paramref name="seconds"/> is 10, the true value is returned
        /// every 10 seconds: 00 seconds after minute, 10 seconds after minute, 20 seconds after minute etc. 
        /// It is recommended to have the 
        /// value of <paramref name="seconds"/> in <c>[0,60]</c> or to be a divisor of 60.
        /// </summary>
        /// <param name="seconds">The interval time length (in seconds) expected between two true values.</param>
        /// <param name="key">
        /// An optional expression indicating how the requests are grouped. If no parameter is specified,
        /// the key is an empty string.
        /// </param>
        /// <returns><c>true</c> if this is the first request in the <paramref name="seconds"/>-interval; otherwise, <c>false</c>.</returns>
        /// <remarks>
        /// This method always returns <c>true</c> when the application initializes. If the application 
        /// terminates during the interval, it will return <c>false</c> when it restarts.
        /// </remarks>
        public static bool OnceEveryXSeconds( double seconds, string key = null )
        {
            InitializeCleanTimer();

            if ( key == null )
            {
                key = "";
            }

            using ( var activity = logSource.Default.OpenActivity( Semantic( "OnceEveryXSeconds", "Seconds", seconds, "Key", key ) ) )
            {
                try
                {
                    var timestamp = LoggingServices.CurrentTimestamp;

                    double lastRequest;
                    if ( !lastRequests.TryGetValue( key, out lastRequest ) )
                    {
                        // First request
                        return lastRequests.TryAdd( key, timestamp );
                    }

                    var debugLogSource = logSource.Default.EnabledOrNull;
                    if ( debugLogSource != null )
                    {
                        debugLogSource.Write( Formatted( "Last request {seconds} s ago", (timestamp - lastRequest) / 1000.0 ) );
                    }

                    if ( timestamp < (lastRequest + seconds * 1000) )
                    {
                        activity.SetResult( false );
                        return false;
                    }

                    bool result = lastRequests.TryUpdate( key, timestamp, lastRequest );
                    activity.SetResult( result );

                    if ( !result )
                    {
                        logSource.Default.Write( Formatted( "Collision" ) );
                    }

                    return result;
                }
                catch ( Exception e )
                {
                    activity.SetException( e );
                    throw;
                }
            }
        }

        /// <summary>
        /// Randomly generates true values.
        /// </summary>
        /// <param name="threshold">The probability of true values.</param>
        /// <returns><c>true</c> with probability of <paramref name="threshold"/>.</returns>
        /// <remarks>
        /// For example, Random(0.4) returns true with probability 40%. The thread-safe implementation of 
        /// the underlying <see cref="Random"/> class is used.
        /// </remarks>
        public static bool Random( double threshold )
        {
            var result = random.Value.NextDouble() < threshold;
            logSource.Default.Write( Formatted( "Random({threshold}) returned {result}", threshold, result ) );
            return result;
        }
    }
}
