/*
 * Measures how long a constructor or method, including its async or iterator continuations, holds
 * the main thread, taken here to be any STA thread, and reports long blocks. At build time
 * PostSharp validates and initializes each target, storing its full name. The custom Serializer
 * carries that name into the runtime instance. At run time, OnEntry and OnResume open a timing
 * slice on STA threads, OnYield and OnExit close it into a per-invocation State. OnExit then
 * traces a warning above 0.1 s and also reports an exception above 5 s.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using PostSharp.Settings.Abstractions;
using PostSharp.Settings.ErrorHandling;

namespace PostSharp.Settings.Profiling
{
    /// <summary>
    /// These dependencies order this aspect before validation, data-binding, threading and
    /// dispatching aspects and before ExceptionHandlerAttribute, so its timing wraps the work those
    /// aspects add.
    /// </summary>
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.Validation )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, StandardRoles.DataBinding )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, "Threading" )]
    [AspectRoleDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before,
        "ThreadDispatching" )]
    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before,
        typeof(ExceptionHandlerAttribute) )]
    [LinesOfCodeAvoided( 2 )]
    [AttributeUsage( AttributeTargets.Constructor | AttributeTargets.Method )]
    [OnExceptionAspectConfiguration( SerializerType = typeof(MsilAspectSerializer) )]
    [Serializer( typeof(Serializer) )]
    public sealed class MainThreadPerformanceMonitorAspect : MethodLevelAspect
    {
        /// <summary>
        /// One clock is shared by every instance, so tick values from different advices of one
        /// invocation can be subtracted.
        /// </summary>
        private static readonly Stopwatch stopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Set at build time in CompileTimeInitialize and restored at run time only through
        /// Serializer.
        /// </summary>
        private string? methodName;

        public MainThreadPerformanceMonitorAspect()
        {
        }

        /// <summary>
        /// Used only by Serializer.CreateInstance; the context argument is ignored.
        /// </summary>
        private MainThreadPerformanceMonitorAspect( PortableFormatterConstructorContext? context )
        {
        }

        /// <summary>
        /// An STA apartment is the test for the main thread, so any other STA thread is timed too.
        /// </summary>
        private static bool IsMainThread() => Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;

        public override bool CompileTimeValidate( MethodBase method )
        {
            // Returning false removes the aspect from methods that carry
            // NoThreadMonitoringAttribute.
            if ( method.IsDefined( typeof(NoThreadMonitoringAttribute) ) )
            {
                return false;
            }

            return true;
        }

        public override void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo )
        {
            base.CompileTimeInitialize( method, aspectInfo );
            // Built once at build time as "Namespace.Type.Method" so the runtime messages need no
            // reflection.
            this.methodName = method.DeclaringType!.FullName + "." + method.Name;
        }

        [OnMethodEntryAdvice]
        [SelfPointcut]
        [SuppressMessage( "Microsoft.Performance", "CA1801:Review unused parameters", Justification = "<Pending>" )]
        public void OnEntry( [SuppressMessage( "Microsoft.Performance", "CA1801:Review unused parameters", Justification = "<Pending>" )] [State( StateScope.Method )] out State state )
        {
            // StartTime is the marker for an open slice: nonzero means the current segment runs on
            // the main thread.
            if ( IsMainThread() )
            {
                state = new State {StartTime = stopwatch.ElapsedTicks};
            }
            else
            {
                // A zero StartTime means nothing is timed until a resume lands on an STA thread.
                state = default( State );
            }
        }

        [OnMethodYieldAdvice( Master = nameof(OnEntry) )]
        public void OnYield( [State( StateScope.Method )] ref State state )
        {
            // Closes the open slice before an await or yield, so time spent suspended is not
            // counted.
            if ( state.StartTime != 0 )
            {
                state.MainThreadDuration += stopwatch.ElapsedTicks - state.StartTime;
            }
        }

        [OnMethodResumeAdvice( Master = nameof(OnEntry) )]
        public void OnResume( [State( StateScope.Method )] ref State state )
        {
            if ( IsMainThread() )
            {
                // A continuation may resume on a different thread; only an STA resume reopens the
                // slice.
                state.StartTime = stopwatch.ElapsedTicks;
            }
            else
            {
                // Reset to zero so the earlier main-thread start is not counted again in OnYield
                // or OnExit.
                state.StartTime = 0;
            }
        }

        [OnMethodExitAdvice( Master = nameof(OnEntry) )]
        public void OnExit( [State( StateScope.Method )] ref State state )
        {
            // Adds the final slice, so the total is the sum of all main-thread segments.
            if ( state.StartTime != 0 )
            {
                state.MainThreadDuration += stopwatch.ElapsedTicks - state.StartTime;
            }

            // Converts ticks to seconds; with a frequency of 10,000,000 ticks per second,
            // 2,000,000 ticks give 0.2 s.
            double durationSeconds = (double) state.MainThreadDuration / Stopwatch.Frequency;

            // Continuing that example, 0.2 s exceeds 0.1, so a warning is traced, but it stays
            // below the 5 s report threshold.
            if ( durationSeconds > 0.1 )
            {
                TraceUtility.TraceWarning(
                    $"Method {methodName} blocked the main thread for {durationSeconds} seconds." );

                const double maxDurationSeconds = 5;

                // Only durations above 5 s are reported, and only after the warning is traced.
                if ( durationSeconds > maxDurationSeconds )
                {
                    var exception = new MainThreadBlockedException(
                        $"Method {methodName} blocked the main thread for more than {maxDurationSeconds} seconds." );
                    exception.Data.Add( "Duration", durationSeconds );
                    // No report is made when SettingsServices.Instance is null; the warning above
                    // is still traced.
                    SettingsServices.Instance?.ExceptionPackager.ReportException( exception,
                        AbstractExceptionReportingKind.PerformanceProblem );
                }
            }
        }

        /// <summary>
        /// Exists once for each invocation and is shared by all four advices through the
        /// method-scoped State parameter.
        /// </summary>
        public struct State
        {
            /// <summary>
            /// Stopwatch ticks at the start of the open slice, or zero when none is open.
            /// </summary>
            public long StartTime;
            /// <summary>
            /// Sum of the main-thread ticks of all closed slices.
            /// </summary>
            public long MainThreadDuration;
        }

        /// <summary>
        /// Writes and reads methodName under a fixed key, so the name computed at build time
        /// reaches the runtime aspect.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments,
                                                  IArgumentsWriter initializationArguments )
            {
                MainThreadPerformanceMonitorAspect aspect = (MainThreadPerformanceMonitorAspect) obj;
                // The key and namespace here must match those read in DeserializeFields, or the
                // name comes back unset.
                initializationArguments.SetValue( "methodName", aspect.methodName,
                    "PostSharp.Settings.Profiling.MainThreadPerformanceMonitorAspect" );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                MainThreadPerformanceMonitorAspect aspect = (MainThreadPerformanceMonitorAspect) obj;
                aspect.methodName = initializationArguments.GetValue<string>( "methodName",
                    "PostSharp.Settings.Profiling.MainThreadPerformanceMonitorAspect" );
            }

            /// <summary>
            /// Creates the instance through the private constructor; the fields are filled
            /// afterwards by DeserializeFields.
            /// </summary>
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
                => new MainThreadPerformanceMonitorAspect( (PortableFormatterConstructorContext?) null );
        }
    }

    /// <summary>
    /// Can be applied to any method, in particular to STA methods. Skips main thread monitoring for this method.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method )]
    public sealed class NoThreadMonitoringAttribute : Attribute
    {
    }
}
