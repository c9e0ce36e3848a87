/*
 * Measures how long each invocation of a woven method or constructor runs on an STA thread, which
 * IsMainThread treats as the main thread, and reports invocations that block it too long. OnEntry
 * opens a per-invocation State. OnYield adds the segment that just ended to MainThreadDuration,
 * and OnResume starts a new segment. OnExit adds the last segment, traces a warning above 0.1
 * seconds and reports a MainThreadBlockedException above 5 seconds. All times are ticks from one
 * static Stopwatch shared by every invocation. A StartTime of 0 marks a segment that ran off the
 * STA thread and is not counted.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.User;
using PostSharp.Serialization;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace PostSharp.Settings
{
    /// <summary>
    /// Orders this aspect after ExceptionHandlerAttribute aspects and after aspects in the
    /// "Validation" role on the same target.
    /// </summary>
    [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(ExceptionHandlerAttribute))]
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
    [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "Validation")]
    [PostSharp.Serialization.Serializer(typeof(MainThreadPerformanceMonitorAspect.Serializer))]
    [LinesOfCodeAvoided(2)]
    [PostSharp.Aspects.Configuration.OnExceptionAspectConfiguration(SerializerType = typeof(PostSharp.Aspects.Serialization.MsilAspectSerializer))]
    public sealed class MainThreadPerformanceMonitorAspect : PostSharp.Aspects.MethodLevelAspect
    {
        /// <summary>
        /// A single stopwatch used for all profiling. 
        /// </summary>
        private static Stopwatch stopwatch = Stopwatch.StartNew();

        public MainThreadPerformanceMonitorAspect()
        {
        }

        /// <summary>
        /// Used only by Serializer.CreateInstance, which passes null; the context is ignored
        /// because the aspect has no fields to restore.
        /// </summary>
        protected MainThreadPerformanceMonitorAspect(PortableFormatterConstructorContext context)
        {
        }

        /// <summary>
        /// Any STA thread passes this test, not just the first thread of the process, so work on
        /// another STA thread is also counted as main-thread time.
        /// </summary>
        private static bool IsMainThread()
        {
            return Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;
        }

        /// <summary>
        /// Returning false keeps the aspect off methods marked with NoThreadMonitoringAttribute, so
        /// those methods get no timing code at all.
        /// </summary>
        public override bool CompileTimeValidate(MethodBase method)
        {
            // Methods can explicitly disallow this monitoring.
            if (method.IsDefined( typeof(NoThreadMonitoringAttribute)))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// These flags tell the weaver that the advice reads and writes none of the method's
        /// context (arguments, instance, return value, tag and so on), so only the per-invocation
        /// State is passed.
        /// </summary>
        [MethodExecutionAdviceOptimization(MethodExecutionAdviceOptimizations.IgnoreGetMethod | MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior |
            MethodExecutionAdviceOptimizations.IgnoreGetArguments | MethodExecutionAdviceOptimizations.IgnoreSetArguments |
            MethodExecutionAdviceOptimizations.IgnoreGetInstance | MethodExecutionAdviceOptimizations.IgnoreSetInstance |
            MethodExecutionAdviceOptimizations.IgnoreGetException | MethodExecutionAdviceOptimizations.IgnoreGetReturnValue |
            MethodExecutionAdviceOptimizations.IgnoreSetReturnValue | MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag |
            MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag | MethodExecutionAdviceOptimizations.IgnoreGetYieldValue |
            MethodExecutionAdviceOptimizations.IgnoreSetYieldValue | MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
            MethodExecutionAdviceOptimizations.IgnoreEventArgs)]
        [OnMethodEntryAdvice, SelfPointcut]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        public void OnEntry([State(StateScope.MethodInvocation)] out State state)
        {
            // Off the STA thread the State keeps StartTime 0, so nothing is counted until a later
            // resume on the STA thread starts a segment.
            if (IsMainThread())
            {
                state = new State { StartTime = stopwatch.ElapsedTicks };
            }
            else
            {
                state = new State();
            }
        }

        /// <summary>
        /// Advice executed when a yield instruction is executed.
        /// </summary>
        [MethodExecutionAdviceOptimization(MethodExecutionAdviceOptimizations.IgnoreGetMethod | MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior |
            MethodExecutionAdviceOptimizations.IgnoreGetArguments | MethodExecutionAdviceOptimizations.IgnoreSetArguments |
            MethodExecutionAdviceOptimizations.IgnoreGetInstance | MethodExecutionAdviceOptimizations.IgnoreSetInstance |
            MethodExecutionAdviceOptimizations.IgnoreGetException | MethodExecutionAdviceOptimizations.IgnoreGetReturnValue |
            MethodExecutionAdviceOptimizations.IgnoreSetReturnValue | MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag |
            MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag | MethodExecutionAdviceOptimizations.IgnoreGetYieldValue |
            MethodExecutionAdviceOptimizations.IgnoreSetYieldValue | MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
            MethodExecutionAdviceOptimizations.IgnoreEventArgs)]
        [OnMethodYieldAdvice(Master = "OnEntry")]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        public void OnYield([State(StateScope.MethodInvocation)] ref State state)
        {
            // The segment is added only if it began on the STA thread. For example, StartTime
            // 1,000 and ElapsedTicks 4,000 add 3,000 ticks. StartTime is left as it is, because
            // OnResume always overwrites it before the next segment.
            if (state.StartTime != 0)
            {
                state.MainThreadDuration += stopwatch.ElapsedTicks - state.StartTime;
            }
        }
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        [MethodExecutionAdviceOptimization(MethodExecutionAdviceOptimizations.IgnoreGetMethod | MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior |
            MethodExecutionAdviceOptimizations.IgnoreGetArguments | MethodExecutionAdviceOptimizations.IgnoreSetArguments |
            MethodExecutionAdviceOptimizations.IgnoreGetInstance | MethodExecutionAdviceOptimizations.IgnoreSetInstance |
            MethodExecutionAdviceOptimizations.IgnoreGetException | MethodExecutionAdviceOptimizations.IgnoreGetReturnValue |
            MethodExecutionAdviceOptimizations.IgnoreSetReturnValue | MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag |
            MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag | MethodExecutionAdviceOptimizations.IgnoreGetYieldValue |
            MethodExecutionAdviceOptimizations.IgnoreSetYieldValue | MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
            MethodExecutionAdviceOptimizations.IgnoreEventArgs)]
        [OnMethodResumeAdvice(Master = "OnEntry")]
        public void OnResume([State(StateScope.MethodInvocation)] ref State state)
        {
            // The time between a yield and this resume is never added, because the resume starts a
            // fresh segment. What MainThreadDuration already holds is kept whichever thread
            // resumes.
            if (IsMainThread())
            {
                state.StartTime = stopwatch.ElapsedTicks;
            }
            else
            {
                // The main thread might later decide to execute the method, so we cannot set StartDate to null.
                state.StartTime = 0L;
            }
        }
        /// <summary>
        /// DeclarationName supplies the woven method's name as a string, and that name is used only
        /// in the warning text.
        /// </summary>
        [MethodExecutionAdviceOptimization(MethodExecutionAdviceOptimizations.IgnoreGetMethod | MethodExecutionAdviceOptimizations.IgnoreSetFlowBehavior |
            MethodExecutionAdviceOptimizations.IgnoreGetArguments | MethodExecutionAdviceOptimizations.IgnoreSetArguments |
            MethodExecutionAdviceOptimizations.IgnoreGetInstance | MethodExecutionAdviceOptimizations.IgnoreSetInstance |
            MethodExecutionAdviceOptimizations.IgnoreGetException | MethodExecutionAdviceOptimizations.IgnoreGetReturnValue |
            MethodExecutionAdviceOptimizations.IgnoreSetReturnValue | MethodExecutionAdviceOptimizations.IgnoreGetMethodExecutionTag |
            MethodExecutionAdviceOptimizations.IgnoreSetMethodExecutionTag | MethodExecutionAdviceOptimizations.IgnoreGetYieldValue |
            MethodExecutionAdviceOptimizations.IgnoreSetYieldValue | MethodExecutionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
            MethodExecutionAdviceOptimizations.IgnoreEventArgs)]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.StepOut)]
        [OnMethodExitAdvice(Master = "OnEntry")]
        public void OnExit([State(StateScope.MethodInvocation)] ref State state, [DeclarationName] string methodName)
        {
            // Closes the final segment the same way OnYield does. Without it, time since the last
            // entry or resume would be lost.
            if (state.StartTime != 0L)
            {
                state.MainThreadDuration += stopwatch.ElapsedTicks - state.StartTime;
            }

            // Converts ticks to seconds with the stopwatch frequency. For example, at 10,000,000
            // ticks per second, 2,500,000 ticks gives 0.25 s, which is enough for a warning but
            // not for a report.
            double mainThreadDurationSeconds = (double)state.MainThreadDuration / Stopwatch.Frequency;
            if (mainThreadDurationSeconds > 0.1)
            {
                TraceUtility.TraceWarning("Method {0} blocked the main thread for {1} seconds.", methodName, mainThreadDurationSeconds);

                // Above 5 seconds, for example 6.2 s, the method gets both the warning and a
                // report. The exception is passed to ExceptionPackager rather than thrown, so the
                // woven method's own result is not affected, and the duration goes along in Data
                // under "Duration".
                if (mainThreadDurationSeconds > 5)
                {
                    ExceptionPackager.ReportException(
                        new MainThreadBlockedException($"The main thread has been blocked for more than {5} seconds.")
                        {
                            Data = { { "Duration", mainThreadDurationSeconds }}
                        });
                }
            }

        }

        /// <summary>
        /// Holds the timing data for one invocation. StartTime is the stopwatch tick count at the
        /// start of the current STA segment, or 0 when no segment is being timed.
        /// MainThreadDuration is the sum of the finished segments, in ticks.
        /// </summary>
        public struct State
        {
            public long StartTime;
            public long MainThreadDuration;
        }

        /// <summary>
        /// The aspect has no instance fields, so SerializeObject writes nothing and
        /// DeserializeFields reads nothing. CreateInstance just rebuilds the aspect through the
        /// protected constructor.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
                IArgumentsWriter initializationArguments)
            {
                var aspect = (MainThreadPerformanceMonitorAspect)obj;
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                var aspect = (MainThreadPerformanceMonitorAspect)obj;
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                return new MainThreadPerformanceMonitorAspect((PortableFormatterConstructorContext)null);
            }
        }
    }

    /// <summary>
    /// Marker read by CompileTimeValidate. By its AttributeUsage it can be placed only on methods,
    /// so constructors cannot opt out this way.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class NoThreadMonitoringAttribute : Attribute
    {
    }
}
