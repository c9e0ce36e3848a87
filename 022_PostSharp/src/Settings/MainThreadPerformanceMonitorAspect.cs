/*
 * An aspect on methods and constructors that measures how long each invocation runs on a
 * single-threaded-apartment thread and reports long blocks. OnEntry opens a timing window in the
 * per-invocation State, OnYield closes it when the method yields, OnResume reopens it only if the
 * continuation is again on an STA thread, and OnExit closes the last window and reports. A
 * StartTime of zero means no window is open. The aspect has no fields, so its serializer writes
 * and reads nothing.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Serialization;
using PostSharp.Sdk.User;

namespace PostSharp.Settings
{
    [AttributeUsage( AttributeTargets.Constructor | AttributeTargets.Method )]
    [OnExceptionAspectConfiguration(SerializerType = typeof(MsilAspectSerializer))]
    [LinesOfCodeAvoided(2)]
    [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(ExceptionHandlerAttribute))]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, StandardRoles.Validation)]
    [Serializer(typeof(MainThreadPerformanceMonitorAspect.Serializer))]
    public sealed class MainThreadPerformanceMonitorAspect : MethodLevelAspect
    {
        /// <summary>
        /// Any STA thread counts as the main thread here, not only the first thread of the process.
        /// </summary>
        private static bool IsMainThread()
        {
            return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;
        }

        /// <summary>
        /// Returning false keeps the aspect off methods marked with NoThreadMonitoringAttribute.
        /// </summary>
        public override bool CompileTimeValidate( MethodBase method )
        {
            if (method.IsDefined(typeof(NoThreadMonitoringAttribute)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// One process-wide stopwatch; every StartTime is its elapsed tick count, and durations are
        /// differences between two readings.
        /// </summary>
        private static readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public struct State
        {
            public long StartTime;
            public long MainThreadDuration;
        }

        [OnMethodEntryAdvice]
        [SelfPointcut]
        public void OnEntry([State(StateScope.MethodInvocation)] out State state)
        {
            if (IsMainThread())
            {
                state = new State { StartTime = stopwatch.ElapsedTicks };
            }
            else
            {
                state = default(State);
            }
        }

        [OnMethodYieldAdvice(Master = "OnEntry")]
        public void OnYield([State(StateScope.MethodInvocation)] ref State state)
        {
            // Time is added only while a window is open; a continuation that resumed off an STA
            // thread left StartTime at zero.
            if (state.StartTime != 0)
            {
                state.MainThreadDuration += stopwatch.ElapsedTicks - state.StartTime;
            }
        }

        [OnMethodResumeAdvice(Master = "OnEntry")]
        public void OnResume([State(StateScope.MethodInvocation)] ref State state)
        {
            // Resuming off an STA thread sets StartTime to zero, so time spent there is not
            // counted.
            if (IsMainThread())
            {
                state.StartTime = stopwatch.ElapsedTicks;
            }
            else
            {
                state.StartTime = 0;
            }
        }

        [OnMethodExitAdvice(Master = "OnEntry")]
        public void OnExit([State(StateScope.MethodInvocation)] ref State state, [DeclarationName] string methodName)
        {
            if (state.StartTime != 0)
            {
                state.MainThreadDuration += stopwatch.ElapsedTicks - state.StartTime;
            }

            // Ticks become seconds by dividing by Stopwatch.Frequency; with a frequency of
            // 10,000,000, a total of 25,000,000 ticks gives 2.5 seconds, which is traced as a
            // warning but not reported.
            double durationSeconds = (double)state.MainThreadDuration / Stopwatch.Frequency;

            if (durationSeconds > 0.1)
            {
                TraceUtility.TraceWarning("Method {0} blocked the main thread for {1} seconds.", methodName, durationSeconds);

                // Report methods that blocked the main thread for more than 5s.
                if (durationSeconds > 5)
                {
                    // The message states the fixed 5-second threshold, while Data carries the
                    // measured duration.
                    ExceptionPackager.ReportException(
                        new MainThreadBlockedException(String.Format("Method {0} blocked the main thread for more than {1} seconds.", methodName, 5))
                        {
                            Data = {
                                { "Duration", durationSeconds }
                            }
                        }, ExceptionReportingKind.PerformanceProblem);
                }
            }
        }

        public MainThreadPerformanceMonitorAspect() { }

        /// <summary>
        /// Used by Serializer.CreateInstance, which passes null; the context is ignored.
        /// </summary>
        protected MainThreadPerformanceMonitorAspect( PortableFormatterConstructorContext context ) { }

        #region Serializer

        /// <summary>
        /// Both methods only cast the object, since the aspect has no state to write or restore.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
            {
                var it = (MainThreadPerformanceMonitorAspect)obj;
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var it = (MainThreadPerformanceMonitorAspect)obj;
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new MainThreadPerformanceMonitorAspect(null);
            }
        }
        #endregion
    }
}
