using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using PostSharp.Extensibility.BuildTimeLogging;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// A benchmark category: times the intervals measured under it while the category is enabled
    /// (<see cref="BenchmarkManager.Initialize"/>, <c>/B:</c> on the command line).
    /// </summary>
    public sealed class Benchmark
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, Benchmark> instances = new Dictionary<string, Benchmark>( StringComparer.OrdinalIgnoreCase );
        private static readonly List<KeyValuePair<string, Action<Benchmark>>> waiting = new List<KeyValuePair<string, Action<Benchmark>>>();

        private readonly Stopwatch total = new Stopwatch();

        private Benchmark( string name )
        {
            this.Name = name;
        }

        public string Name { get; }

        internal bool IsEnabled => BenchmarkManager.IsCategoryEnabled( this.Name );

        /// <summary>
        /// Gets the benchmark of a category (it measures only while the category is enabled).
        /// </summary>
        public static Benchmark GetInstance( string name )
        {
            lock ( sync )
            {
                if ( !instances.TryGetValue( name, out Benchmark benchmark ) )
                {
                    benchmark = new Benchmark( name );
                    instances.Add( name, benchmark );
                }

                return benchmark;
            }
        }

        /// <summary>
        /// Calls <paramref name="action"/> with the benchmark of a category once the category is enabled (at once when
        /// it already is). With <paramref name="keep"/>, the call is also made when the category is enabled again later.
        /// </summary>
        public static void WhenBenchmarkEnabled( string name, Action<Benchmark> action, bool keep )
        {
            if ( BenchmarkManager.IsCategoryEnabled( name ) )
            {
                action( GetInstance( name ) );

                if ( !keep )
                    return;
            }

            lock ( sync )
            {
                waiting.Add( new KeyValuePair<string, Action<Benchmark>>( name, action ) );
            }
        }

        internal static void OnCategoriesEnabled()
        {
            KeyValuePair<string, Action<Benchmark>>[] callbacks;
            lock ( sync )
            {
                callbacks = waiting.Where( w => BenchmarkManager.IsCategoryEnabled( w.Key ) ).ToArray();
            }

            foreach ( KeyValuePair<string, Action<Benchmark>> callback in callbacks )
                callback.Value( GetInstance( callback.Key ) );
        }

        internal static Benchmark[] GetInstances()
        {
            lock ( sync )
            {
                return instances.Values.ToArray();
            }
        }

        /// <summary>
        /// Starts timing the whole category.
        /// </summary>
        public void Begin()
        {
            if ( this.IsEnabled )
                this.total.Start();
        }

        /// <summary>
        /// Stops timing the whole category and records the time.
        /// </summary>
        public void End()
        {
            if ( this.total.IsRunning )
            {
                this.total.Stop();
                BenchmarkManager.Record( this.Name, null, null, this.total.Elapsed );
            }
        }

        /// <summary>
        /// Times an interval of the category until the returned object is disposed; <c>null</c> when the category
        /// is not enabled.
        /// </summary>
        public IDisposable Measure( string name, string details = null )
        {
            if ( !this.IsEnabled )
                return null;

            return new Interval( this.Name, name, details );
        }

        private sealed class Interval : IDisposable
        {
            private readonly string category;
            private readonly string name;
            private readonly string details;
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public Interval( string category, string name, string details )
            {
                this.category = category;
                this.name = name;
                this.details = details;
            }

            public void Dispose()
            {
                if ( this.stopwatch.IsRunning )
                {
                    this.stopwatch.Stop();
                    BenchmarkManager.Record( this.category, this.name, this.details, this.stopwatch.Elapsed );
                }
            }
        }
    }

    /// <summary>
    /// Keeps the enabled benchmark categories and the measured times, and prints or writes them at the end of a
    /// build. A host sets <see cref="Current"/> to give the measurements their context (the module being built).
    /// </summary>
    public abstract class BenchmarkManager
    {
        private static readonly object sync = new object();
        private static readonly HashSet<string> categories = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
        private static readonly List<Measurement> records = new List<Measurement>();
        private static readonly Dictionary<string, Stopwatch> openIntervals = new Dictionary<string, Stopwatch>();
        private static string label;

        public static BenchmarkManager Current { get; set; }

        /// <summary>
        /// Gets a text that names the context of the measurements (for instance, the module being built).
        /// </summary>
        protected abstract string GetContextString();

        /// <summary>
        /// Tells whether the current context is to be measured.
        /// </summary>
        protected abstract bool IsBenchmarkEnabled();

        /// <summary>
        /// Enables benchmark categories (<c>all</c> enables every category); <paramref name="benchmarkLabel"/> names the
        /// run in the results.
        /// </summary>
        public static void Initialize( IEnumerable<string> enabledCategories, string benchmarkLabel )
        {
            lock ( sync )
            {
                foreach ( string category in enabledCategories )
                    categories.Add( category );

                label = benchmarkLabel;
            }

            Benchmark.OnCategoriesEnabled();
        }

        internal static bool IsCategoryEnabled( string category )
        {
            lock ( sync )
            {
                return categories.Contains( category ) || categories.Contains( "all" );
            }
        }

        /// <summary>
        /// Starts timing an interval named by its four parts; <see cref="End(string,string,string,string)"/> with the same
        /// parts records it.
        /// </summary>
        public static void Begin( string category, string subcategory = null, string description = null, string additionalInformation = null )
        {
            if ( !IsCategoryEnabled( category ) )
                return;

            lock ( sync )
            {
                openIntervals[GetKey( category, subcategory, description, additionalInformation )] = Stopwatch.StartNew();
            }
        }

        public static void End( string category, string subcategory = null, string description = null, string additionalInformation = null )
        {
            Stopwatch stopwatch;
            string key = GetKey( category, subcategory, description, additionalInformation );

            lock ( sync )
            {
                if ( !openIntervals.TryGetValue( key, out stopwatch ) )
                    return;

                openIntervals.Remove( key );
            }

            stopwatch.Stop();
            Record( category, subcategory, JoinDetails( description, additionalInformation ), stopwatch.Elapsed );
        }

        private static string GetKey( string category, string subcategory, string description, string additionalInformation ) =>
            string.Join( "\u0001", category, subcategory, description, additionalInformation );

        private static string JoinDetails( string description, string additionalInformation ) =>
            additionalInformation == null ? description : description + " " + additionalInformation;

        internal static void Record( string category, string name, string details, TimeSpan elapsed )
        {
            BenchmarkManager current = Current;
            if ( current != null && !current.IsBenchmarkEnabled() )
                return;

            Measurement record = new Measurement( category, name, details, current?.GetContextString(), elapsed );

            lock ( sync )
            {
                records.Add( record );
            }
        }

        /// <summary>
        /// Writes the totals per category and interval to the <c>benchmark</c> trace category.
        /// </summary>
        public static void PrintResults()
        {
            BuildTimeLogger logger = BuildTimeLogger.GetLogger( "benchmark" );
            if ( logger == null )
                return;

            foreach ( string line in GetSummary() )
                logger.WriteLine( line );
        }

        /// <summary>
        /// Writes every measured interval, then the totals, to a file (tab-separated).
        /// </summary>
        public static void WriteToFile( string path )
        {
            Measurement[] snapshot;
            lock ( sync )
            {
                snapshot = records.ToArray();
            }

            using ( StreamWriter writer = new StreamWriter( path, false ) )
            {
                if ( label != null )
                    writer.WriteLine( "# " + label );

                foreach ( Measurement record in snapshot )
                {
                    writer.WriteLine( string.Join( "\t", record.Category, record.Name, record.Details, record.Context,
                                                   record.Elapsed.TotalMilliseconds.ToString( "0.###", CultureInfo.InvariantCulture ) ) );
                }

                foreach ( string line in GetSummary() )
                    writer.WriteLine( "# " + line );
            }
        }

        private static IEnumerable<string> GetSummary()
        {
            Measurement[] snapshot;
            lock ( sync )
            {
                snapshot = records.ToArray();
            }

            return snapshot.GroupBy( r => r.Category + ( r.Name == null ? "" : "." + r.Name ) )
                           .OrderBy( g => g.Key, StringComparer.Ordinal )
                           .Select( g => string.Format( CultureInfo.InvariantCulture, "{0}: {1} x, {2:0.###} ms", g.Key, g.Count(),
                                                        g.Sum( r => r.Elapsed.TotalMilliseconds ) ) );
        }

        private sealed class Measurement
        {
            public Measurement( string category, string name, string details, string context, TimeSpan elapsed )
            {
                this.Category = category;
                this.Name = name;
                this.Details = details;
                this.Context = context;
                this.Elapsed = elapsed;
            }

            public string Category { get; }
            public string Name { get; }
            public string Details { get; }
            public string Context { get; }
            public TimeSpan Elapsed { get; }
        }
    }
}
