/*
 * Adds tracing to task and thread-pool APIs by weaving advice into Task, Task<>, TaskFactory,
 * TaskFactory<> and ThreadPool, and into methods that return a Task. Each launch advice wraps the
 * user delegate and opens a launcher activity on the calling thread. It creates a correlation
 * cookie there, and the wrapper opens a child activity linked to that cookie when the work runs.
 * Wait advices open a wait activity and record which task or composite task is being waited on.
 * WhenAny and WhenAll, Task.Run and Task-returning methods record their tasks in TaskInfoRegistry.
 * Most advices first check logSource.Default.IsEnabled and fall back to the plain call when
 * tracing is off, so disabled logging adds almost no cost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Custom.Messages;
using PostSharp.Reflection;
using PostSharp.Serialization;
using static PostSharp.Patterns.Diagnostics.SemanticMessageBuilder;

namespace PostSharp.Patterns.Diagnostics.ThreadingInstrumentation
{
    /// <summary>
    /// Assembly-level aspect that does two jobs: through IAspectProvider it attaches one nested
    /// aspect instance per framework type, and it carries its own advice for methods returning
    /// Task. It holds no instance state, which is why its serializer writes and reads nothing.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly )]
    [RequirePostSharp( "PostSharp.Patterns.Diagnostics.Weaver", null ), Serializer( typeof( Serializer ) ), LinesOfCodeAvoided( 0 )]
    public sealed class ThreadingInstrumentationPolicy : AssemblyLevelAspect, IAspectProvider
    {
        /// <summary>
        /// Tracing-role source shared by every advice in this file. Each advice reads its Default
        /// level source at call time, so turning logging on or off while running takes effect on
        /// the next intercepted call.
        /// </summary>
        private static readonly LogSource logSource = LogSource.Get( typeof(ThreadingInstrumentationPolicy), LoggingRoles.Tracing );
        /// <summary>
        /// Wait-kind options, used by Wait, WaitAny and WaitAll so that blocking calls are reported
        /// as waits.
        /// </summary>
        private static readonly OpenActivityOptions waitActivityOptions = new OpenActivityOptions { Kind = LogActivityKind.Wait };
        /// <summary>
        /// TaskLauncher-kind options, used on the calling thread when ThreadPool.QueueUserWorkItem
        /// or Task.Run hands work off.
        /// </summary>
        private static readonly OpenActivityOptions initiatorActivityOptions = new OpenActivityOptions { Kind = LogActivityKind.TaskLauncher };
        /// <summary>
        /// Task-kind options, used inside the wrapped delegate when the queued work actually runs,
        /// so that work shows up as a task activity.
        /// </summary>
        private static readonly OpenActivityOptions taskActivityOptions = new OpenActivityOptions { Kind = LogActivityKind.Task };

        /// <summary>
        /// The targetElement argument is ignored, so the same five instances are produced wherever
        /// the policy is applied. Task and Task&lt;&gt; get separate TaskEnhancements instances,
        /// and so do TaskFactory and TaskFactory&lt;&gt;, because the open generic type is a
        /// distinct target.
        /// </summary>
        IEnumerable<AspectInstance> IAspectProvider.ProvideAspects( object targetElement )
        {
            yield return new AspectInstance( typeof( Task ), new TaskEnhancements() );
            yield return new AspectInstance( typeof( Task<> ), new TaskEnhancements() );
            yield return new AspectInstance( typeof( TaskFactory ), new TaskFactoryEnhancements() );
            yield return new AspectInstance( typeof( TaskFactory<> ), new TaskFactoryEnhancements() );
            yield return new AspectInstance( typeof( ThreadPool ), new ThreadPoolEnhancements() );
        }

        /// <summary>
        /// Runs the intercepted method first so that ReturnValue holds the task it produced, then
        /// records that task with the method and call site. If the target throws, Proceed rethrows
        /// and nothing is registered.
        /// </summary>
        [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.None )]
        [MethodReturningTaskPointcut]
        [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
        public static void InterceptMethodsReturningTask( MethodInterceptionArgs args )
        {
            args.Proceed();

            // Captured after Proceed. The frame depth of 1 makes it point at the code that called
            // the intercepted method, not at this advice.
            CallerInfo callerInfo = CallerInfo.GetDynamic( 1 );

            // Both casts assume the pointcut matched a Task-returning MethodInfo. A ReturnValue or
            // Method of any other runtime type throws InvalidCastException here, after the target
            // has already run.
            TaskInfoRegistry.RegisterMethod( (Task) args.ReturnValue, (MethodInfo) args.Method, callerInfo );
        }

        /// <summary>
        /// Called by the Serializer's CreateInstance with a null context. The class has no fields,
        /// so there is nothing to restore.
        /// </summary>
        protected ThreadingInstrumentationPolicy( PortableFormatterConstructorContext context ) {}

        public ThreadingInstrumentationPolicy() {}

        /// <summary>
        /// Nested aspect ordered to apply after ThreadingInstrumentationPolicy. It declares no
        /// advice methods in its body and carries no state, so its serializer only recreates an
        /// empty instance.
        /// </summary>
        [LinesOfCodeAvoided( 0 )]
        [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( ThreadingInstrumentationPolicy ) )]
        [Serializer( typeof( ThreadEnhancements.Serializer ) )]
        public sealed class ThreadEnhancements : IAspect
        {
            protected ThreadEnhancements( PortableFormatterConstructorContext context ) {}

            public ThreadEnhancements() {}

            /// <summary>
            /// Each of the three overrides only casts or constructs. SerializeObject writes no
            /// arguments, DeserializeFields reads none, and CreateInstance goes through the
            /// protected constructor.
            /// </summary>
            public class Serializer : ReferenceTypeSerializer
            {
                public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments ) 
                {
                    ThreadEnhancements thisObj = (ThreadEnhancements) obj;
                }

                public override void DeserializeFields( object obj, IArgumentsReader initializationArguments ) 
                {
                    ThreadEnhancements thisObj = (ThreadEnhancements) obj;
                }

                public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
                {
                    return new ThreadEnhancements( null );
                }
            }
        }

        /// <summary>
        /// Aspect provided for TaskFactory and TaskFactory&lt;&gt;, ordered after the policy
        /// aspect. Its body shows no advice and no fields, so serialization amounts to constructing
        /// a new instance.
        /// </summary>
        [LinesOfCodeAvoided( 0 )]
        [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( ThreadingInstrumentationPolicy ) )]
        [Serializer( typeof( TaskFactoryEnhancements.Serializer ) )]
        public sealed class TaskFactoryEnhancements : IAspect
        {
            protected TaskFactoryEnhancements( PortableFormatterConstructorContext context ) {}

            public TaskFactoryEnhancements() {}

            /// <summary>
            /// Stateless serializer: writing and reading are no-ops, and deserialization only needs
            /// CreateInstance.
            /// </summary>
            public class Serializer : ReferenceTypeSerializer
            {
                public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
                {
                    TaskFactoryEnhancements thisObj = (TaskFactoryEnhancements) obj;
                }

                public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
                {
                    TaskFactoryEnhancements thisObj = (TaskFactoryEnhancements) obj;
                }

                public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
                {
                    return new TaskFactoryEnhancements( null );
                }
            }
        }

        /// <summary>
        /// Aspect provided for ThreadPool. Its one advice wraps the queued callback so that the
        /// enqueue and the later execution appear as linked launcher and task activities.
        /// </summary>
        [LinesOfCodeAvoided( 0 )]
        [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( ThreadingInstrumentationPolicy ) )]
        [Serializer( typeof( ThreadPoolEnhancements.Serializer ) )]
        public sealed class ThreadPoolEnhancements : IAspect
        {
            /// <summary>
            /// Flow when tracing is on. It opens a TaskLauncher activity, creates a correlation
            /// cookie and swaps the WaitCallback for ChildAction. It then lets the real
            /// QueueUserWorkItem run and marks the launcher "Enqueued". On the pool thread,
            /// ChildAction opens a Task activity tied to the cookie and calls the original
            /// callback.
            /// </summary>
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0 )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.None )]
            [MulticastPointcut( MemberName = "QueueUserWorkItem" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void QueueUserWorkItem( MethodInterceptionArgs args )
            {
                // Fast path when logging is off: the call goes through unchanged, with no wrapper
                // and no caller lookup.
                if ( !logSource.Default.IsEnabled )
                {
                    args.Proceed();

                    return;
                }

                // Captured before any wrapping, while still on the enqueuing thread. ChildAction
                // uses this same value later, so its Execute activity reports the original call
                // site and not a pool-thread frame.
                CallerInfo dynamicCallerInfo = CallerInfo.GetDynamic( 1 );

                // Only a WaitCallback in the first argument is wrapped. Any other delegate type
                // there goes through untraced, although the caller info above has already been
                // computed.
                if ( !( args.Arguments[0] is WaitCallback callback ) )
                {
                    args.Proceed();
                    return;
                }

                LogLevelSource logSourceValue = logSource.Default;
                // Built from the intercepted method's name, so QueueUserWorkItem becomes
                // "ThreadPool.QueueUserWorkItem" in the launcher message.
                string messageType = "ThreadPool." + args.Method.Name;
                using ( LogActivity<SemanticMessage<MethodInfo>> activity = logSourceValue.OpenActivity( Semantic( messageType, ( "Method", callback.GetMethodInfo() ) ), initiatorActivityOptions, ref dynamicCallerInfo ) )
                {
                    CorrelationCookie correlationCookie;

                    try {
                        // The cookie must be created inside the launcher activity so that it
                        // refers to that activity's context. ChildAction reads the captured
                        // variable, which is already assigned when the wrapper is built on the
                        // next line.
                        correlationCookie = activity.Context.CreateCorrelationCookie();

                        // Replacing the argument before Proceed makes the real thread pool queue
                        // the wrapper. The local function captures callback, correlationCookie and
                        // dynamicCallerInfo.
                        args.Arguments[0] = (WaitCallback)ChildAction;

                        args.Proceed();

                        // Reported at Debug as "Enqueued" and not as success, because the callback
                        // has not run yet. Its outcome is recorded separately by ChildAction's own
                        // activity.
                        activity.SetOutcome( LogLevel.Debug, Semantic( "Enqueued" ) );
                    }
                    catch ( Exception exception ) {
                        // Failures from queuing itself, or from creating the cookie, are recorded
                        // on the launcher activity and then rethrown unchanged. The using block
                        // still disposes the activity.
                        activity.SetException( exception );
                        throw;
                    }

                    // Runs on a pool thread, possibly after the launcher activity has already been
                    // disposed. The cookie is what connects the two activities.
                    void ChildAction( object state )
                    {
                        // Reads the level source again when the work runs, not when it was queued.
                        LogLevelSource l = logSource.Default;
                        using ( LogActivity<SemanticMessage<MethodInfo>> taskActivity = l.OpenActivity( Semantic( "Execute", ( "Method", callback.GetMethodInfo() ) ), taskActivityOptions, ref dynamicCallerInfo ) )
                        {
                            try {
                                // Correlation is set before the callback so that anything it logs
                                // falls under the linked activity. An exception from the callback
                                // is recorded and then rethrown to the pool.
                                taskActivity.Context.SetCorrelation(correlationCookie);

                                callback( state );
                                taskActivity.SetSuccess();
                            }
                            catch ( Exception exception ) {
                                taskActivity.SetException(exception);
                                throw;
                            }
                        }
                    }
                }
            }

            protected ThreadPoolEnhancements( PortableFormatterConstructorContext context ) {}

            public ThreadPoolEnhancements() {}

            public class Serializer : ReferenceTypeSerializer
            {
                public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
                {
                    ThreadPoolEnhancements thisObj = (ThreadPoolEnhancements) obj;
                }

                public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
                {
                    ThreadPoolEnhancements thisObj = (ThreadPoolEnhancements) obj;
                }

                public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
                {
                    return new ThreadPoolEnhancements( null );
                }
            }
        }

        [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( ThreadingInstrumentationPolicy ) )]
        [LinesOfCodeAvoided( 0 )]
        [Serializer( typeof( TaskEnhancements.Serializer ) )]
        public sealed class TaskEnhancements : IAspect
        {
            /// <summary>
            /// Opens a Wait activity around Task.Wait with the awaited task as its dependency.
            /// Afterwards, SetWaitResult turns the returned value into a success or a "Timeout"
            /// outcome.
            /// </summary>
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            [MulticastPointcut( MemberName = "Wait" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void Wait( MethodInterceptionArgs args )
            {
                if ( !logSource.Default.IsEnabled )
                {
                    args.Proceed();

                    return;
                }

                CallerInfo dynamicCallerInfo = CallerInfo.GetDynamic( 1 );

                LogLevelSource logSourceValue = logSource.Default;
                using ( LogActivity<SemanticMessage> activity = logSourceValue.OpenActivity( Semantic( "Task.Wait" ), waitActivityOptions, ref dynamicCallerInfo ) )
                {
                    try {
                        // args.Instance is the task being waited on. Recording it before Proceed
                        // means the dependency is already set for the whole time the thread is
                        // blocked.
                        activity.Context.SetWaitDependency( args.Instance );

                        args.Proceed();

                        // Wait overloads that take a timeout return a bool, and a false result is
                        // reported as "Timeout". The overload without a timeout returns void, so
                        // ReturnValue is null and the wait counts as success.
                        SetWaitResult( args, in activity );
                    }
                    catch ( Exception exception ) {
                        activity.SetException( exception );
                        throw;
                    }
                }
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            [MulticastPointcut( MemberName = "WhenAny" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void WhenAny( MethodInterceptionArgs args )
            {
                // Proceeds first without any IsEnabled check, so the combined task exists before
                // registration. No activity is opened, because WhenAny does not block.
                args.Proceed();

                // A lazy sequence is not enumerated again, which would run its projection a second
                // time.
                Task[] tasks = args.Arguments[0] as Task[] ?? ( args.Arguments[0] as IReadOnlyCollection<Task> )?.ToArray();

                // Only arrays and read-only collections are captured. For example, a List<Task> is
                // copied, while a lazy LINQ query, or a first argument that is a single Task,
                // leaves tasks null and nothing is registered.
                if ( tasks != null && logSource.Default.IsEnabled )
                {
                    // Links the returned combined task to its input tasks. A later Wait on that
                    // task can then be described as waiting on any of them.
                    TaskInfoRegistry.RegisterTaskInfo(
                        (Task) args.ReturnValue,
                        TaskInfo.ForWhenAny( tasks ) );
                }
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            [MulticastPointcut( MemberName = "WhenAll" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void WhenAll( MethodInterceptionArgs args )
            {
                // Same shape as WhenAny: proceed, take a snapshot of the inputs when that is
                // possible without re-enumerating, then register the returned task.
                args.Proceed();

                // A lazy sequence is not enumerated again, which would run its projection a second
                // time.
                Task[] tasks = args.Arguments[0] as Task[] ?? ( args.Arguments[0] as IReadOnlyCollection<Task> )?.ToArray();

                // Same rule as WhenAny: a lazy enumerable or a single-Task first argument skips
                // registration, and so does logging being off.
                if ( tasks != null && logSource.Default.IsEnabled )
                {
                    // Records the returned task as depending on every input, so a wait on it is
                    // reported against all of them.
                    TaskInfoRegistry.RegisterTaskInfo(
                        (Task) args.ReturnValue,
                        TaskInfo.ForWhenAll( tasks ) );
                }
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            [MulticastPointcut( MemberName = "WaitAny" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void WaitAny( MethodInterceptionArgs args )
            {
                // Wraps the blocking Task.WaitAny in a Wait activity that records the task count
                // and a composite dependency on the tasks.
                if ( !logSource.Default.IsEnabled )
                {
                    args.Proceed();

                    return;
                }

                CallerInfo dynamicCallerInfo = CallerInfo.GetDynamic( 1 );

                // The argument is enumerated once into an array, and that array is written back
                // into the arguments. The real WaitAny then sees exactly the tasks that were
                // counted and registered, and the source sequence is not enumerated a second time.
                Task[] tasks = ( (IEnumerable<Task>) args.Arguments[0] ).ToArray();
                args.Arguments[0] = tasks;

                LogLevelSource logSourceValue = logSource.Default;
                // TaskCount comes from the snapshot array. For example, passing three tasks logs a
                // TaskCount of 3.
                using ( LogActivity<SemanticMessage<int>> activity = logSourceValue.OpenActivity( Semantic( "Task.WaitAny", ( "TaskCount", tasks.Length ) ), waitActivityOptions, ref dynamicCallerInfo ) )
                {
                    try {
                        // The dependency is a WhenAny-style composite of the snapshot, set before
                        // the thread blocks.
                        activity.Context.SetWaitDependency( TaskInfo.ForWhenAny( tasks ) );

                        args.Proceed();

                        // WaitAny returns an int index. Returning 2 means the third task finished
                        // and is reported as success, while -1 means the timeout passed and is
                        // reported as "Timeout".
                        SetWaitResult( args, in activity );
                    }
                    catch ( Exception exception ) {
                        activity.SetException( exception );
                        throw;
                    }
                }
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            [MulticastPointcut( MemberName = "WaitAll" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void WaitAll( MethodInterceptionArgs args )
            {
                // Mirrors WaitAny but with a WhenAll-style dependency, since the thread blocks
                // until every task has finished.
                if ( !logSource.Default.IsEnabled )
                {
                    args.Proceed();

                    return;
                }

                CallerInfo dynamicCallerInfo = CallerInfo.GetDynamic( 1 );

                // Snapshot and write-back for the same reason as in WaitAny: a single enumeration
                // that matches what the wait actually runs on.
                Task[] tasks = ( (IEnumerable<Task>)args.Arguments[0] ).ToArray();
                args.Arguments[0] = tasks;

                LogLevelSource logSourceValue = logSource.Default;
                using ( LogActivity<SemanticMessage<int>> activity = logSourceValue.OpenActivity( Semantic( "Task.WaitAll", ("TaskCount", tasks.Length)), waitActivityOptions, ref dynamicCallerInfo ) )
                {
                    try
                    {
                        // The composite dependency lists all the tasks, because the wait only ends
                        // when all of them complete.
                        activity.Context.SetWaitDependency( TaskInfo.ForWhenAll( tasks ) );

                        args.Proceed();

                        // WaitAll returns a bool with a timeout and void without one. False is
                        // reported as "Timeout", while true or null is reported as success.
                        SetWaitResult( args, in activity );
                    }
                    catch ( Exception exception )
                    {
                        activity.SetException( exception );
                        throw;
                    }
                }
            }


            /// <summary>
            /// Works out the outcome from the type of ReturnValue. An int is an index where any
            /// value of zero or more is success (WaitAny), null comes from a void call and is
            /// success, and any other value is cast to bool with false meaning timeout. A non-null
            /// return value that is neither int nor bool would throw InvalidCastException.
            /// </summary>
            private static void SetWaitResult<T>(
            MethodInterceptionArgs args,
            in LogActivity<T> activity )
            where T : IMessage
            {
                // Worked cases: a value of 0 gives success, -1 gives "Timeout", null gives
                // success, true gives success and false gives "Timeout".
                if ( args.ReturnValue is int index ? index >= 0 : args.ReturnValue == null || (bool) args.ReturnValue )
                {
                    activity.SetSuccess();
                }
                else
                {
                    activity.SetOutcome( LogLevel.Debug, Semantic( "Timeout" ) );
                }
            }

            /// <summary>
            /// Replaces Task.Run(Action) entirely, without calling Proceed. RunImpl calls Task.Run
            /// itself with a wrapped delegate, and the task it returns becomes the intercepted
            /// call's return value.
            /// </summary>
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs )]
            [MatchPointcut( "Run" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void Run_Action(
                [Argument( 0 )] Action action,
                [ReturnValue] out Task returnValue )
            {
                // The overload without a token is routed with CancellationToken.None, which
                // behaves like passing no token.
                returnValue = RunImpl( action, CancellationToken.None );
            }

            [MethodInterceptionAdviceOptimization(
                MethodInterceptionAdviceOptimizations.IgnoreGetMethod |
                MethodInterceptionAdviceOptimizations.IgnoreEventArgs )]
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut( "Run" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void Run_Action_CancellationToken(
                [Argument( 0 )] Action action,
                [Argument( 1 )] CancellationToken cancellationToken,
                [ReturnValue] out Task returnValue )
            {
                // The caller's token is passed through unchanged to the Task.Run call inside
                // RunImpl.
                returnValue = RunImpl( action, cancellationToken );
            }

            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs )]
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut( "Run" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void Run_FuncOfTask(
                [Argument( 0 )] Func<Task> action,
                [ReturnValue] out Task returnValue )
            {
                // A Func<Task> goes to RunImplAsync and not RunImpl, so the child activity lasts
                // until the inner task completes and not just until the delegate returns its task.
                returnValue = RunImplAsync( action, CancellationToken.None );
            }

            [MethodInterceptionAdviceOptimization(
                MethodInterceptionAdviceOptimizations.IgnoreGetMethod |
                MethodInterceptionAdviceOptimizations.IgnoreEventArgs )]
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut( "Run" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void Run_FuncOfTask_CancellationToken(
                [Argument( 0 )] Func<Task> action,
                [Argument( 1 )] CancellationToken cancellationToken,
                [ReturnValue] out Task returnValue )
            {
                // Token-taking form of the Func<Task> overload, forwarded to RunImplAsync with the
                // caller's token.
                returnValue = RunImplAsync( action, cancellationToken );
            }

            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs )]
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut( "Run" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void Run_Generic_Func<T>(
                [Argument( 0 )] Func<T> action,
                [ReturnValue] out Task<T> returnValue )
            {
                // A Func<T> is run synchronously inside the wrapper, and the result of type T
                // flows back out through the Task<T> from Task.Run.
                returnValue = RunImpl( action, CancellationToken.None );
            }

            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs )]
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut( "Run" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void Run_Generic_Func_CancellationToken<T>(
                [Argument( 0 )] Func<T> action,
                [Argument( 1 )] CancellationToken cancellationToken,
                [ReturnValue] out Task<T> returnValue )
            {
                // Generic synchronous-function overload with a token. Both the function and the
                // token go to RunImpl<T>.
                returnValue = RunImpl( action, cancellationToken );
            }

            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs )]
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut( "Run" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void Run_Generic_FuncOfTask<T>(
                [Argument( 0 )] Func<Task<T>> action,
                [ReturnValue] out Task<T> returnValue )
            {
                // A Func<Task<T>> goes to RunImplAsync<T>, so the task activity covers the awaited
                // result and not just the creation of the inner task.
                returnValue = RunImplAsync( action, CancellationToken.None );
            }

            [MatchPointcut( "Run" )]
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            public static void Run_Generic_FuncOfTask_CancellationToken<T>(
                [Argument( 0 )] Func<Task<T>> action,
                [Argument( 1 )] CancellationToken cancellationToken,
                [ReturnValue] out Task<T> returnValue )
            {
                // Token-taking form of the asynchronous generic overload.
                returnValue = RunImplAsync( action, cancellationToken );
            }

            /// <summary>
            /// Runs the action through Task.Run inside a TaskLauncher activity. The new task is
            /// registered with the launcher's context, so later waits can be traced back to where
            /// the task was started.
            /// </summary>
            private static Task RunImpl( Action action, CancellationToken cancellationToken )
            {
                if ( !logSource.Default.IsEnabled )
                {
                    // Logging off: a plain Task.Run with no wrapper, caller lookup or registry
                    // entry.
                    return Task.Run( action, cancellationToken );
                }

                CallerInfo dynamicCallerInfo = CallerInfo.GetDynamic( 1 );

                LogLevelSource logSourceValue = logSource.Default;
                // The launcher message holds the MethodInfo of the action, so the log names the
                // delegate's target method.
                using ( LogActivity<SemanticMessage<MethodInfo>> activity = logSourceValue.OpenActivity( Semantic( "Task.Run", ("Method", action.GetMethodInfo())), initiatorActivityOptions, ref dynamicCallerInfo ) )
                {
                    CorrelationCookie correlationCookie;

                    try
                    {
                        correlationCookie = activity.Context.CreateCorrelationCookie();

                        // The task runs ChildAction and not the raw action, so the Task activity
                        // and correlation are set up on the worker thread.
                        Task task = Task.Run( ChildAction, cancellationToken );

                        // Keyed by the returned task, and holds the launcher's parent context
                        // taken from the cookie.
                        TaskInfoRegistry.RegisterTaskInfo(
                            task,
                            TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );

                        // "Enqueued" at Debug, because the launcher only knows the work was
                        // scheduled. Completion is reported by ChildAction.
                        activity.SetOutcome( LogLevel.Debug, Semantic( "Enqueued" ) );

                        return task;
                    }
                    catch ( Exception exception )
                    {
                        activity.SetException( exception );
                        throw;
                    }

                    // Executes on the worker thread. Exceptions are recorded on the task activity
                    // and rethrown, so the returned task still faults in the usual way.
                    void ChildAction()
                    {
                        LogLevelSource l = logSource.Default;
                        using ( LogActivity<SemanticMessage<MethodInfo>> taskActivity = l.OpenActivity( Semantic( "Execute", ("Delegate", action.GetMethodInfo())), taskActivityOptions, ref dynamicCallerInfo ) )
                        {
                            try
                            {
                                taskActivity.Context.SetCorrelation( correlationCookie );
                                action();

                                taskActivity.SetSuccess();
                            }
                            catch ( Exception exception )
                            {
                                taskActivity.SetException(exception);
                                throw;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Same flow as RunImpl for a Func&lt;T&gt;, except that ChildAction returns the
            /// function's result and Task.Run therefore produces a Task&lt;T&gt;.
            /// </summary>
            private static Task<T> RunImpl<T>( Func<T> action, CancellationToken cancellationToken )
            {
                if ( ! logSource.Default.IsEnabled )
                {
                    return Task.Run( action, cancellationToken );
                }

                var dynamicCallerInfo = CallerInfo.GetDynamic( 1 );

                var logSourceValue = logSource.Default;
                using ( var activity = logSourceValue.OpenActivity(
                    Semantic( "Task.Run", ( "Method", (MethodInfo) action.GetMethodInfo() ) ),
                    initiatorActivityOptions,
                    ref dynamicCallerInfo ) )
                {
                    CorrelationCookie correlationCookie;

                    try
                    {
                        correlationCookie = activity.Context.CreateCorrelationCookie();

                        // Task.Run picks its Func<T> overload for the local function, so the
                        // returned Task<T> carries ChildAction's result.
                        Task<T> task = Task.Run( ChildAction, cancellationToken );

                        TaskInfoRegistry.RegisterTaskInfo(
                            task,
                            TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );

                        activity.SetOutcome( LogLevel.Debug, Semantic( "Enqueued" ) );

                        return task;
                    }
                    catch ( Exception exception )
                    {
                        activity.SetException( exception );
                        throw;
                    }

                    // The result is returned only after SetSuccess. If the function throws, the
                    // activity records the exception and the task faults.
                    T ChildAction()
                    {
                        using ( LogActivity<SemanticMessage<MethodInfo>> taskActivity = logSource.Default.OpenActivity(
                            Semantic( "Execute", ( "Method", (MethodInfo) action.GetMethodInfo() ) ),
                            taskActivityOptions,
                            ref dynamicCallerInfo ) )
                        {
                            try
                            {
                                taskActivity.Context?.SetCorrelation( correlationCookie );

                                T result = action();

                                taskActivity.SetSuccess();

                                return result;
                            }
                            catch ( Exception exception )
                            {
                                taskActivity.SetException( exception );
                                throw;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Like RunImpl, but the worker is an async method. Task.Run with a Func&lt;Task&gt;
            /// unwraps the inner task, so the returned task completes when the asynchronous work
            /// finishes.
            /// </summary>
            private static Task RunImplAsync( Func<Task> function, CancellationToken cancellationToken )
            {
                if ( ! logSource.Default.IsEnabled )
                {
                    return Task.Run( function, cancellationToken );
                }

                var dynamicCallerInfo = CallerInfo.GetDynamic( 1 );

                var logSourceValue = logSource.Default;
                using ( var activity = logSourceValue.OpenActivity(
                    Semantic( "Task.Run", ( "Method", (MethodInfo) function.GetMethodInfo() ) ),
                    initiatorActivityOptions,
                    ref dynamicCallerInfo ) )
                {
                    try
                    {
                        // Created inside the launcher activity so that its parent context is that
                        // activity. The cookie is then captured by the lambda below.
                        var correlationCookie = activity.Context.CreateCorrelationCookie();

                        // The cookie and caller info are passed as arguments to RunImplAsyncChild
                        // rather than being reached through a local function.
                        var task = Task.Run( () => RunImplAsyncChild(function, correlationCookie, dynamicCallerInfo), cancellationToken );

                        // Registered against the unwrapped outer task that callers receive, with
                        // the launcher's parent context.
                        TaskInfoRegistry.RegisterTaskInfo(
                            task,
                            TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );

                        activity.SetOutcome( LogLevel.Debug, Semantic( "Enqueued" ) );

                        return task;
                    }
                    catch ( Exception exception )
                    {
                        activity.SetException( exception );
                        throw;
                    }
                }
            }

            /// <summary>
            /// Because of the using declaration, the activity is disposed only when this async
            /// method finishes, after the await. The Execute activity therefore spans the whole
            /// asynchronous operation, and a faulted inner task is recorded before it is rethrown.
            /// </summary>
            private static async Task RunImplAsyncChild(Func<Task> function, CorrelationCookie correlationCookie, CallerInfo callerInfo)
            {
                using var taskActivity = logSource.Default.OpenActivity(
                        Semantic( "Execute", ( "Method", (MethodInfo)function.GetMethodInfo() ) ),
                        taskActivityOptions,
                        ref callerInfo );
                try
                {
                    // Set before calling the function so that its synchronous part, and any
                    // logging after awaits within this flow, is correlated with the launcher.
                    taskActivity.Context.SetCorrelation(correlationCookie);
                    await function();
                    taskActivity.SetSuccess();
                }
                catch (Exception exception)
                {
                    taskActivity.SetException(exception);
                    throw;
                }
            }


            /// <summary>
            /// Generic form of RunImplAsync. Task.Run unwraps the Task&lt;T&gt; from the child, so
            /// callers get a Task&lt;T&gt; that finishes when the awaited function produces its
            /// value.
            /// </summary>
            private static Task<T> RunImplAsync<T>( Func<Task<T>> function, CancellationToken cancellationToken )
            {
                if ( ! logSource.Default.IsEnabled )
                {
                    return Task.Run( function, cancellationToken );
                }

                var dynamicCallerInfo = CallerInfo.GetDynamic( 1 );

                var logSourceValue = logSource.Default;
                using ( var activity = logSourceValue.OpenActivity(
                    Semantic( "Task.Run", ( "Method", (MethodInfo) function.GetMethodInfo() ) ),
                    initiatorActivityOptions,
                    ref dynamicCallerInfo ) )
                {
                    try
                    {
                        // Created within the launcher activity, as in the non-generic form, and
                        // passed to the child through the lambda.
                        var correlationCookie = activity.Context.CreateCorrelationCookie();

                        // The lambda's return type Task<T> selects the unwrapping Task.Run
                        // overload, which yields Task<T> and not Task<Task<T>>.
                        Task<T> task = Task.Run( () => RunImplAsyncChild(function, correlationCookie, dynamicCallerInfo), cancellationToken );

                        TaskInfoRegistry.RegisterTaskInfo(
                            task,
                            TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );

                        activity.SetOutcome( LogLevel.Debug, Semantic( "Enqueued" ) );

                        return task;
                    }
                    catch ( Exception exception )
                    {
                        activity.SetException( exception );
                        throw;
                    }
                }
            }

            /// <summary>
            /// Awaits the function and returns its value once the activity is marked successful.
            /// The activity stays open across the await, so it measures the full asynchronous run.
            /// </summary>
            private static async Task<T> RunImplAsyncChild<T>(Func<Task<T>> function, CorrelationCookie correlationCookie, CallerInfo callerInfo)
            {
                using var taskActivity = logSource.Debug.OpenActivity(
                        Semantic( "Execute", ( "Method", (MethodInfo)function.GetMethodInfo() ) ),
                        taskActivityOptions,
                        ref callerInfo );
                try
                {
                    taskActivity.Context.SetCorrelation( correlationCookie );
                    T result = await function();
                    taskActivity.SetSuccess();
                    return result;
                }
                catch (Exception exception)
                {
                    taskActivity.SetException(exception);
                    throw;
                }
            }


            /// <summary>
            /// Constructor used by TaskEnhancements.Serializer.CreateInstance with a null context.
            /// There are no fields to restore.
            /// </summary>
            protected TaskEnhancements( PortableFormatterConstructorContext context ) {}

            public TaskEnhancements() {}

            /// <summary>
            /// Stateless serializer: only the type matters, so a new instance is created on
            /// deserialization.
            /// </summary>
            public class Serializer : ReferenceTypeSerializer
            {
                public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
                {
                    TaskEnhancements thisObj = (TaskEnhancements) obj;
                }

                public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
                {
                    TaskEnhancements thisObj = (TaskEnhancements) obj;
                }

                public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
                {
                    return new TaskEnhancements( null );
                }
            }
        }

        /// <summary>
        /// Serializer for the policy aspect itself. The aspect has no fields, so only construction
        /// is needed.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
            {
                ThreadingInstrumentationPolicy thisObj = (ThreadingInstrumentationPolicy) obj;
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                ThreadingInstrumentationPolicy thisObj = (ThreadingInstrumentationPolicy) obj;
            }

            /// <summary>
            /// Rebuilds the aspect through the protected constructor with a null context. Any data
            /// in the constructor arguments is ignored because nothing is written there.
            /// </summary>
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                return new ThreadingInstrumentationPolicy( null );
            }
        }
    }
}
