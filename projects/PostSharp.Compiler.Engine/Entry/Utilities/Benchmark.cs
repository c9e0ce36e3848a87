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
    /// Measures the time spent in one part of the build (a category such as <c>Program</c>), in total and per named
    /// step (<see cref="Measure"/>). Code keeps a benchmark only for the enabled categories
    /// (<see cref="WhenBenchmarkEnabled"/>) and calls it with <c>?.</c>.
    /// </summary>
    public sealed partial class Benchmark
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, Benchmark> benchmarks = new Dictionary<string, Benchmark>( StringComparer.OrdinalIgnoreCase );
        private static readonly Dictionary<string, List<Action<Benchmark>>> waiting = new Dictionary<string, List<Action<Benchmark>>>( StringComparer.OrdinalIgnoreCase );

        private readonly Stopwatch total = new Stopwatch();
        private readonly Dictionary<string, TimeSpan> steps = new Dictionary<string, TimeSpan>( StringComparer.Ordinal );

        private Benchmark( string category )
        {
            this.Category = category;
        }

        public string Category { get; }

        /// <summary>
        /// Gets whether the category was enabled by <see cref="BenchmarkManager.Initialize"/> (early benchmarks
        /// measure from the start and are reported only when their category is enabled).
        /// </summary>
        public bool IsReported { get; private set; }

        public TimeSpan Total => this.total.Elapsed;

        /// <summary>
        /// Gives the benchmark of a category to <paramref name="action"/> as soon as the category is enabled, or at
        /// once when <paramref name="early"/> (for the steps that run before the command line is read).
        /// </summary>
        public static void WhenBenchmarkEnabled( string category, Action<Benchmark> action, bool early )
        {
            Benchmark benchmark;

            lock ( sync )
            {
                if ( !benchmarks.TryGetValue( category, out benchmark ) )
                {
                    if ( early )
                    {
                        benchmark = new Benchmark( category );
                        benchmarks.Add( category, benchmark );
                    }
                    else
                    {
                        if ( !waiting.TryGetValue( category, out List<Action<Benchmark>> actions ) )
                            waiting.Add( category, actions = new List<Action<Benchmark>>() );

                        actions.Add( action );
                        return;
                    }
                }
            }

            action( benchmark );
        }

        internal static void Enable( ICollection<string> categories )
        {
            List<KeyValuePair<Benchmark, List<Action<Benchmark>>>> callbacks = new List<KeyValuePair<Benchmark, List<Action<Benchmark>>>>();
            bool all = categories.Contains( "all" );

            lock ( sync )
            {
                foreach ( Benchmark benchmark in benchmarks.Values )
                    benchmark.IsReported = all || categories.Contains( benchmark.Category );

                foreach ( string category in all ? waiting.Keys.ToList() : categories.Where( waiting.ContainsKey ).ToList() )
                {
                    Benchmark benchmark = new Benchmark( category ) { IsReported = true };
                    benchmarks.Add( category, benchmark );
                    callbacks.Add( new KeyValuePair<Benchmark, List<Action<Benchmark>>>( benchmark, waiting[category] ) );
                    waiting.Remove( category );
                }
            }

            foreach ( KeyValuePair<Benchmark, List<Action<Benchmark>>> callback in callbacks )
            {
                foreach ( Action<Benchmark> action in callback.Value )
                    action( callback.Key );
            }
        }

        internal static IList<Benchmark> GetReported()
        {
            lock ( sync )
            {
                return benchmarks.Values.Where( b => b.IsReported ).ToList();
            }
        }

        public void Begin()
        {
            this.total.Start();
        }

        public void End()
        {
            this.total.Stop();
        }

        /// <summary>
        /// Measures a step until the returned object is disposed.
        /// </summary>
        public IDisposable Measure( string step )
        {
            return new Scope( this, BenchmarkManager.GetContext() + step );
        }

        internal IEnumerable<KeyValuePair<string, TimeSpan>> Steps
        {
            get
            {
                lock ( this.steps )
                {
                    return this.steps.ToList();
                }
            }
        }

        private void Add( string step, TimeSpan elapsed )
        {
            lock ( this.steps )
            {
                this.steps.TryGetValue( step, out TimeSpan sum );
                this.steps[step] = sum + elapsed;
            }
        }

        private sealed class Scope : IDisposable
        {
            private readonly Benchmark benchmark;
            private readonly string step;
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();

            public Scope( Benchmark benchmark, string step )
            {
                this.benchmark = benchmark;
                this.step = step;
            }

            public void Dispose()
            {
                this.benchmark.Add( this.step, this.stopwatch.Elapsed );
            }
        }
    }

    /// <summary>
    /// Enables the benchmark categories chosen on the command line (<c>/B:category</c>, <c>all</c> for all) and
    /// reports their figures. The host installs a manager (<see cref="Current"/>) that labels measures with the
    /// project being built.
    /// </summary>
    public abstract class BenchmarkManager
    {
        private static BuildTimeLogger logger;

        public static BenchmarkManager Current { get; set; }

        public static void Initialize( ICollection<string> categories, string benchmarkInput )
        {
            BuildTimeLogger.WhenLoggerEnabled( "Benchmark", l => logger = l );
            Benchmark.Enable( categories );

            if ( benchmarkInput != null )
                logger?.WriteLine( "Benchmark input: {0}", benchmarkInput );
        }

        [ThreadStatic]
        private static Dictionary<string, Stack<IDisposable>> intervals;

        /// <summary>
        /// Begins an interval of the benchmark whose category is the first name (the step: the other names, or the category
        /// alone), measured until <see cref="End"/> is called with the same names; nothing when the category is not enabled.
        /// </summary>
        public static void Begin( params string[] names )
        {
            Benchmark benchmark = Benchmark.GetReported().FirstOrDefault( b => string.Equals( b.Category, names[0], StringComparison.OrdinalIgnoreCase ) );
            if ( benchmark == null )
                return;

            string key = string.Join( "/", names );
            intervals ??= new Dictionary<string, Stack<IDisposable>>( StringComparer.Ordinal );
            if ( !intervals.TryGetValue( key, out Stack<IDisposable> open ) )
                intervals.Add( key, open = new Stack<IDisposable>() );

            open.Push( benchmark.Measure( names.Length > 1 ? string.Join( "/", names, 1, names.Length - 1 ) : names[0] ) );
        }

        /// <summary>
        /// Ends the last interval begun with the same names.
        /// </summary>
        public static void End( params string[] names )
        {
            if ( intervals != null && intervals.TryGetValue( string.Join( "/", names ), out Stack<IDisposable> open ) && open.Count > 0 )
                open.Pop().Dispose();
        }

        protected abstract string GetContextString();

        protected abstract bool IsBenchmarkEnabled();

        internal static string GetContext()
        {
            BenchmarkManager current = Current;
            if ( current == null || !current.IsBenchmarkEnabled() )
                return "";

            string context = current.GetContextString();
            return string.IsNullOrEmpty( context ) ? "" : context + ": ";
        }

        private static IEnumerable<string> GetLines()
        {
            foreach ( Benchmark benchmark in Benchmark.GetReported() )
            {
                yield return string.Format( CultureInfo.InvariantCulture, "{0};total;{1:0}", benchmark.Category, benchmark.Total.TotalMilliseconds );

                foreach ( KeyValuePair<string, TimeSpan> step in benchmark.Steps )
                    yield return string.Format( CultureInfo.InvariantCulture, "{0};{1};{2:0}", benchmark.Category, step.Key, step.Value.TotalMilliseconds );
            }
        }

        /// <summary>
        /// Writes the figures to the <c>Benchmark</c> trace category.
        /// </summary>
        public static void PrintResults()
        {
            if ( logger == null )
                return;

            foreach ( string line in GetLines() )
                logger.WriteLine( line );
        }

        /// <summary>
        /// Writes the figures to a file, one <c>category;step;milliseconds</c> line each.
        /// </summary>
        public static void WriteToFile( string path )
        {
            File.WriteAllLines( path, GetLines() );
        }
    }
}
