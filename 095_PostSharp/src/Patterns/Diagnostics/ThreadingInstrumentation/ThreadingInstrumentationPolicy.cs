/*
 * Assembly-level PostSharp aspect that wraps task and thread-pool scheduling and waiting in
 * logging activities, so entries written inside asynchronous work can be linked to the code that
 * launched or waited on it. ProvideAspects attaches nested aspect classes to Task, Task<>,
 * TaskFactory, TaskFactory<> and ThreadPool, and their static advice methods wrap or replace the
 * intercepted calls. Launching advices open a launcher activity, take a correlation cookie from
 * it, and run the user delegate inside a child task activity that applies that cookie. Waiting
 * advices open a wait activity naming what is waited on and map the return value to success or a
 * timeout. Every activity goes through one shared log source and three shared option objects.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Custom.Messages;
using PostSharp.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Diagnostics.ThreadingInstrumentation
{
    /// <summary>
    /// Instruments calls to the <see cref="System.Threading.Tasks.Task" />, <see cref="ThreadPool" /> and <see cref="TaskFactory" /> to enhance log entries 
    /// produced within asynchronous methods.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    [RequirePostSharp("PostSharp.Patterns.Diagnostics.Weaver", null)]
    [LinesOfCodeAvoided(0)]
    [PSerializable]
    public sealed class ThreadingInstrumentationPolicy : AssemblyLevelAspect, IAspectProvider
    {
        /// <summary>
        /// A single static log source used by every advice here and by every wrapped delegate,
        /// whichever thread it runs on.
        /// </summary>
        private static readonly LogSource logSource = LogSourceFactory.ForRole("Trace").GetLogSource( typeof( ThreadingInstrumentationPolicy ) );

        /// <summary>
        /// Activity kinds used across the advices: Wait for calls that block on tasks, TaskLauncher
        /// for the call that schedules work, and Task for the body that later runs on a pool
        /// thread.
        /// </summary>
        private static readonly OpenActivityOptions waitActivityOptions = new OpenActivityOptions { Kind = LogActivityKind.Wait };
        private static readonly OpenActivityOptions initiatorActivityOptions = new OpenActivityOptions { Kind = LogActivityKind.TaskLauncher };
        private static readonly OpenActivityOptions taskActivityOptions = new OpenActivityOptions { Kind = LogActivityKind.Task };

        /// <summary>
        /// Ignores targetElement and yields the same five aspect instances; each enumeration builds
        /// new enhancement objects.
        /// </summary>
        IEnumerable<AspectInstance> IAspectProvider.ProvideAspects( object targetElement )
        {
            // Task and Task<> each receive their own TaskEnhancements instance, and the open
            // generic definition is passed rather than a constructed type.
            yield return new AspectInstance( typeof( Task ), new TaskEnhancements() );
            yield return new AspectInstance( typeof( Task<> ), new TaskEnhancements() );
            yield return new AspectInstance( typeof( TaskFactory ), new TaskFactoryEnhancements() );
            yield return new AspectInstance( typeof( TaskFactory<> ), new TaskFactoryEnhancements() );
            yield return new AspectInstance( typeof( ThreadPool ), new ThreadPoolEnhancements() );
        }

        /// <summary>
        /// Matched by MethodReturningTaskPointcut: lets the call run unchanged, then registers the
        /// returned task in TaskInfoRegistry with the called method and caller information.
        /// Optimization is None here, unlike the advices that pass IgnoreGetMethod, because this
        /// advice reads args.Method.
        /// </summary>
        [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
        [MethodReturningTaskPointcut]
        [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
        [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.None )]
        public static void InterceptMethodsReturningTask( MethodInterceptionArgs args )
        {
            // Proceed must come first because ReturnValue holds the task only after the
            // intercepted method returns; if the method throws, nothing is registered.
            args.Proceed();
            CallerInfo callerInfo = CallerInfo.GetDynamic( 1 );
            TaskInfoRegistry.RegisterMethod( (Task) args.ReturnValue, (MethodInfo) args.Method, callerInfo );
        }

        /// <summary>
        /// Declares no advice methods; it carries the same ordering dependency and serialization
        /// attributes as the other nested aspects.
        /// </summary>
        [LinesOfCodeAvoided( 0 )]
        [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( ThreadingInstrumentationPolicy ) )]
        [PSerializable]
        public sealed class ThreadEnhancements : IAspect { }

        /// <summary>
        /// Advices for Task and Task&lt;&gt;: Wait, WaitAny and WaitAll run inside Wait activities,
        /// WhenAny and WhenAll register what their result depends on, and Run overloads are
        /// replaced by wrappers that correlate the queued delegate with its launcher.
        /// </summary>
        [LinesOfCodeAvoided( 0 )]
        [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( ThreadingInstrumentationPolicy ) )]
        [PSerializable]
        public sealed class TaskEnhancements : IAspect
        {
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MulticastPointcut( MemberName = "Wait" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            public static void Wait( MethodInterceptionArgs args )
            {
                CallerInfo callerInfo = CallerInfo.GetDynamic( 1 );

                // The activity opens before the wait and is disposed when the using block ends, so
                // its duration covers the whole time the caller was blocked.
                using ( LogActivity<SemanticMessage> activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Task.Wait" ), waitActivityOptions, callerInfo ) )
                {
                    try
                    {
                        // args.Instance is the task being waited on, recorded as the wait
                        // dependency before the thread blocks.
                        activity.Context.SetWaitDependency( args.Instance );
                        args.Proceed();

                        // Timed Wait overloads return a bool and the parameterless Wait returns
                        // nothing, which SetWaitResult treats as success.
                        SetWaitResult( args, in activity );
                    }
                    catch ( Exception exception )
                    {
                        // A faulted or canceled task makes Wait throw; the exception is recorded
                        // on the activity and rethrown with throw; so the caller sees the original
                        // stack.
                        activity.SetException( exception );
                        throw;
                    }
                }
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MulticastPointcut( MemberName = "WhenAny" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            public static void WhenAny( MethodInterceptionArgs args )
            {
                args.Proceed();
                // A lazy sequence is not enumerated again, which would run its projection a second time.
                Task[] tasks = args.Arguments[0] as Task[] ?? ( args.Arguments[0] as IReadOnlyCollection<Task> )?.ToArray();
                // Only arrays and read-only collections are registered; any other argument shape
                // leaves the returned task without TaskInfo.
                if ( tasks != null )
                    TaskInfoRegistry.RegisterTaskInfo( (Task) args.ReturnValue, TaskInfo.ForWhenAny( tasks ) );
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MulticastPointcut( MemberName = "WhenAll" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            public static void WhenAll( MethodInterceptionArgs args )
            {
                args.Proceed();
                // A lazy sequence is not enumerated again, which would run its projection a second time.
                Task[] tasks = args.Arguments[0] as Task[] ?? ( args.Arguments[0] as IReadOnlyCollection<Task> )?.ToArray();
                // Same registration as WhenAny, built with ForWhenAll instead of ForWhenAny.
                if ( tasks != null )
                    TaskInfoRegistry.RegisterTaskInfo( (Task) args.ReturnValue, TaskInfo.ForWhenAll( tasks ) );
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MulticastPointcut( MemberName = "WaitAny" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            public static void WaitAny( MethodInterceptionArgs args )
            {
                CallerInfo callerInfo = CallerInfo.GetDynamic( 1 );

                // Unlike WhenAny, WaitAny always materializes its argument; a null argument makes
                // ToArray throw ArgumentNullException here, before any activity opens.
                Task[] tasks = ( (IEnumerable<Task>) args.Arguments[0] ).ToArray();
                // Writing the array back means the real WaitAny receives exactly the tasks that
                // were counted, and the caller's sequence is enumerated only once.
                args.Arguments[0] = tasks;

                // TaskCount is logged as a property: waiting on three tasks produces Task.WaitAny
                // with TaskCount = 3.
                using ( LogActivity<SemanticMessage<int>> activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Task.WaitAny", ("TaskCount", tasks.Length) ), waitActivityOptions, callerInfo) )
                {
                    try
                    {
                        // The dependency is a WhenAny description of the same array, linking the
                        // wait to the group rather than to one task.
                        activity.Context.SetWaitDependency( TaskInfo.ForWhenAny( tasks ) );
                        args.Proceed();
                        SetWaitResult( args, in activity );
                    }
                    catch ( Exception exception )
                    {
                        activity.SetException( exception );
                        throw;
                    }
                }
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MulticastPointcut( MemberName = "WaitAll" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            public static void WaitAll( MethodInterceptionArgs args )
            {
                CallerInfo callerInfo = CallerInfo.GetDynamic( 1 );

                // Same materialize-and-write-back step as WaitAny, so counting, the dependency and
                // the actual wait all use one array.
                var tasks = ( (IEnumerable<Task>) args.Arguments[0] ).ToArray();
                args.Arguments[0] = tasks;

                using ( LogActivity<SemanticMessage<int>> activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Task.WaitAll", ("TaskCount", tasks.Length) ), waitActivityOptions, callerInfo ) )
                {
                    try
                    {
                        // WaitAll depends on every task, hence ForWhenAll; its timed overloads
                        // return bool and the others return nothing, both handled by
                        // SetWaitResult.
                        activity.Context.SetWaitDependency( TaskInfo.ForWhenAll( tasks ) );
                        args.Proceed();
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
            /// Maps the intercepted return value to the activity outcome for Wait, WaitAny and
            /// WaitAll, whose return shapes differ: nothing, a bool, or an int index.
            /// </summary>
            private static void SetWaitResult<T>(MethodInterceptionArgs args, in LogActivity<T> activity) where T : IMessage
            {
                // An int is a WaitAny index, where a negative value means nothing completed in
                // time: index 2 gives true, index -1 gives false. Any other value is read as a
                // nullable bool: null from a void overload, or the bool from a timed Wait or
                // WaitAll.
                var result = args.ReturnValue is int index ? index >= 0 : (bool?)args.ReturnValue;
                // Null counts as success, so only an explicit false or a negative index becomes a
                // timeout.
                if (result ?? true)
                {
                    activity.SetSuccess();
                }
                else
                {
                    // A timeout is logged as a Debug-level outcome rather than an exception,
                    // because the wait returned normally.
                    activity.SetOutcome( LogLevel.Debug, SemanticMessageBuilder.Semantic( "Timeout" ) );
                }
            }

            /// <summary>
            /// Each Run_* advice matches one Task.Run overload, binds its delegate and token
            /// directly, and supplies the returned task through the out parameter from a wrapper
            /// instead of proceeding to the original call.
            /// </summary>
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut("Run")]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Action( [Argument(0)] Action action, [ReturnValue] out Task returnValue)
            {
                // default is an empty CancellationToken, standing in for the overload that takes
                // no token.
                returnValue = RunImpl(action, default);
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut("Run")]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Action_CancellationToken([Argument(0)] Action action, [Argument(1)] CancellationToken cancellationToken, [ReturnValue] out Task returnValue)
            {
                returnValue = RunImpl(action, cancellationToken);
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut("Run")]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_FuncOfTask([Argument(0)] Func<Task> action, [ReturnValue] out Task returnValue)
            {
                // Func<Task> overloads go through RunImplAsync so the child activity spans the
                // awaited inner task, not only the synchronous part of the delegate.
                returnValue = RunImplAsync(action, default);
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut("Run")]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_FuncOfTask_CancellationToken([Argument(0)] Func<Task> action, [Argument(1)] CancellationToken cancellationToken, [ReturnValue] out Task returnValue)
            {
                returnValue = RunImplAsync(action, cancellationToken);
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut("Run")]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Generic_Func<T>([Argument(0)] Func<T> action, [ReturnValue] out Task<T> returnValue)
            {
                // Func<T> runs synchronously on the pool thread, so the plain RunImpl<T> wrapper
                // suffices and the result flows back through the task.
                returnValue = RunImpl<T>(action, default);
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut("Run")]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Generic_Func_CancellationToken<T>([Argument(0)] Func<T> action, [Argument(1)] CancellationToken cancellationToken, [ReturnValue] out Task<T> returnValue)
            {
                returnValue = RunImpl<T>(action, cancellationToken);
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut("Run")]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Generic_FuncOfTask<T>([Argument(0)] Func<Task<T>> action, [ReturnValue] out Task<T> returnValue)
            {
                returnValue = RunImplAsync<T>(action, default);
            }

            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
            [MatchPointcut("Run")]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Generic_FuncOfTask_CancellationToken<T>([Argument(0)] Func<Task<T>> action, [Argument(1)] CancellationToken cancellationToken, [ReturnValue] out Task<T> returnValue)
            {
                returnValue = RunImplAsync<T>(action, cancellationToken);
            }

            /// <summary>
            /// Wraps Task.Run(Action): a TaskLauncher activity covers only the scheduling, and a
            /// separate Task activity is opened later on the pool thread around the user action.
            /// </summary>
            private static Task RunImpl(Action action, CancellationToken cancellationToken)
            {
                CallerInfo callerInfo = CallerInfo.GetDynamic( 1 );

                // The launcher activity is disposed when this method returns, usually before the
                // action runs, so the child activity is linked to it only through the correlation
                // cookie.
                using ( LogActivity<SemanticMessage<MethodInfo>> activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Task.Run", ("Method", action.GetMethodInfo()) ), initiatorActivityOptions, callerInfo) )
                {
                    try
                    {
                        // The cookie must be created while the launcher activity is open and
                        // before Task.Run, because the child closure captures it and applies it on
                        // another thread.
                        CorrelationCookie correlationCookie = activity.Context.CreateCorrelationCookie();

                        // This closure, capturing action, correlationCookie and callerInfo, is
                        // what Task.Run schedules in place of the user's delegate.
                        void ChildAction()
                        {
                            using ( LogActivity<SemanticMessage<MethodInfo>> childActivity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Execute", ("Delegate", action.GetMethodInfo()) ), taskActivityOptions, callerInfo ) )
                            {
                                try
                                {
                                    // Applying the cookie first ties everything the action logs to
                                    // the launching activity despite the thread change.
                                    childActivity.Context.SetCorrelation( correlationCookie );
                                    action();
                                    childActivity.SetSuccess();
                                }
                                catch ( Exception exception )
                                {
                                    childActivity.SetException( exception );
                                    // Rethrowing after logging lets the exception fault the task
                                    // just as it would without instrumentation.
                                    throw;
                                }
                            }

                        }

                        // If the token is canceled before the task starts, ChildAction never runs
                        // and only the launcher activity records the call.
                        Task task = Task.Run( ChildAction, cancellationToken );
                        // The registry associates the task with the launcher's context, taken from
                        // the cookie's ParentContext.
                        TaskInfoRegistry.RegisterTaskInfo( task, TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );
                        // The launcher outcome is Enqueued at Debug level; success or failure of
                        // the action is reported only by the child activity.
                        activity.SetOutcome( LogLevel.Debug, SemanticMessageBuilder.Semantic( "Enqueued" ) );
                        return task;
                    }
                    catch ( Exception exception )
                    {
                        // Only failures while scheduling reach here, such as from Task.Run or
                        // cookie creation; exceptions inside the action are caught in ChildAction
                        // on the pool thread.
                        activity.SetException( exception );
                        throw;
                    }
                }
            }

            /// <summary>
            /// Generic twin of RunImpl for Func&lt;T&gt;: the same launcher, cookie and
            /// registration steps, with the child returning the function's result so Task.Run
            /// yields Task&lt;T&gt;.
            /// </summary>
            private static Task<T> RunImpl<T>(Func<T> action, CancellationToken cancellationToken)
            {
                CallerInfo callerInfo = CallerInfo.GetDynamic( 1 );

                using ( LogActivity<SemanticMessage<MethodInfo>> activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Task.Run", ("Method", action.GetMethodInfo()) ), initiatorActivityOptions, callerInfo ) )
                {
                    try
                    {
                        CorrelationCookie correlationCookie = activity.Context.CreateCorrelationCookie();

                        T ChildFunction()
                        {
                            using ( LogActivity<SemanticMessage<MethodInfo>> childActivity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Execute", ("Method", action.GetMethodInfo()) ), taskActivityOptions, callerInfo ) )
                            {
                                try
                                {
                                    childActivity.Context.SetCorrelation( correlationCookie );
                                    T result = action();
                                    childActivity.SetSuccess();
                                    return result;
                                }
                                catch ( Exception exception )
                                {
                                    childActivity.SetException( exception );
                                    throw;
                                }
                            }
                        }

                        var task = Task.Run( ChildFunction, cancellationToken );
                        TaskInfoRegistry.RegisterTaskInfo( task, TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );
                        activity.SetOutcome( LogLevel.Debug, SemanticMessageBuilder.Semantic( "Enqueued" ) );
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
            /// Wraps Task.Run(Func&lt;Task&gt;): the launcher side matches RunImpl, but the child
            /// body is the async RunImplAsyncChild, which awaits the user's task inside the child
            /// activity.
            /// </summary>
            private static Task RunImplAsync(Func<Task> function, CancellationToken cancellationToken)
            {
                CallerInfo callerInfo = CallerInfo.GetDynamic(1);

                using (LogActivity<SemanticMessage<MethodInfo>> activity = logSource.Default.OpenActivity(SemanticMessageBuilder.Semantic("Task.Run", ("Method", function.GetMethodInfo())), initiatorActivityOptions, callerInfo))
                {
                    try
                    {
                        CorrelationCookie correlationCookie = activity.Context.CreateCorrelationCookie();

                        // Task.Run with a Func<Task> returns a proxy that completes only when the
                        // inner task completes, so the registered task covers the whole
                        // asynchronous operation.
                        Task task = Task.Run(() => RunImplAsyncChild(function, correlationCookie, callerInfo), cancellationToken);
                        TaskInfoRegistry.RegisterTaskInfo(task, TaskInfo.ForCorrelatedContext(correlationCookie.ParentContext));
                        activity.SetOutcome(LogLevel.Debug, SemanticMessageBuilder.Semantic("Enqueued"));
                        return task;
                    }
                    catch (Exception exception)
                    {
                        activity.SetException(exception);
                        throw;
                    }
                }
            }

            /// <summary>
            /// Runs on the pool thread and keeps the Task activity open across the await, so its
            /// duration and outcome cover the full asynchronous work.
            /// </summary>
            private static async Task RunImplAsyncChild(Func<Task> function, CorrelationCookie correlationCookie, CallerInfo callerInfo)
            {
                using (LogActivity<SemanticMessage<MethodInfo>> childActivity = logSource.Default.OpenActivity(SemanticMessageBuilder.Semantic("Execute", ("Method", function.GetMethodInfo())), taskActivityOptions, callerInfo))
                {
                    try
                    {
                        childActivity.Context.SetCorrelation(correlationCookie);
                        // A synchronous throw from function() and a fault of the returned task
                        // both land in the catch below, are logged, and then fault the returned
                        // task.
                        await function();
                        childActivity.SetSuccess();
                    }
                    catch (Exception exception)
                    {
                        childActivity.SetException(exception);
                        throw;
                    }
                }
            }

            /// <summary>
            /// Generic form of RunImplAsync for Func&lt;Task&lt;T&gt;&gt;; the proxy task from
            /// Task.Run carries the inner result of type T.
            /// </summary>
            private static Task<T> RunImplAsync<T>(Func<Task<T>> function, CancellationToken cancellationToken)
            {
                CallerInfo callerInfo = CallerInfo.GetDynamic(1);

                using (LogActivity<SemanticMessage<MethodInfo>> activity = logSource.Default.OpenActivity(SemanticMessageBuilder.Semantic("Task.Run", ("Method", function.GetMethodInfo())), initiatorActivityOptions, callerInfo))
                {
                    try
                    {
                        CorrelationCookie correlationCookie = activity.Context.CreateCorrelationCookie();

                        Task<T> task = Task.Run(() => RunImplAsyncChild<T>(function, correlationCookie, callerInfo), cancellationToken);
                        TaskInfoRegistry.RegisterTaskInfo(task, TaskInfo.ForCorrelatedContext(correlationCookie.ParentContext));
                        activity.SetOutcome(LogLevel.Debug, SemanticMessageBuilder.Semantic("Enqueued"));
                        return task;
                    }
                    catch (Exception exception)
                    {
                        activity.SetException(exception);
                        throw;
                    }
                }
            }

            /// <summary>
            /// Generic form of RunImplAsyncChild; it returns the awaited result only after marking
            /// the child activity successful.
            /// </summary>
            private static async Task<T> RunImplAsyncChild<T>(Func<Task<T>> function, CorrelationCookie correlationCookie, CallerInfo callerInfo)
            {
                using (LogActivity<SemanticMessage<MethodInfo>> childActivity = logSource.Debug.OpenActivity(SemanticMessageBuilder.Semantic("Execute", ("Method", function.GetMethodInfo())), taskActivityOptions, callerInfo))
                {
                    try
                    {
                        childActivity.Context.SetCorrelation(correlationCookie);
                        T result = await function();
                        childActivity.SetSuccess();
                        return result;
                    }
                    catch (Exception exception)
                    {
                        childActivity.SetException(exception);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Provided for TaskFactory and TaskFactory&lt;&gt; by ProvideAspects; it declares no
        /// advice methods of its own.
        /// </summary>
        [LinesOfCodeAvoided(0)]
        [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( ThreadingInstrumentationPolicy ) )]
        [PSerializable]
        public sealed class TaskFactoryEnhancements : IAspect { }

        /// <summary>
        /// Advice for ThreadPool: wraps WaitCallback work items so the callback runs inside a
        /// correlated Task activity, like the Task.Run wrappers but with no Task to register.
        /// </summary>
        [LinesOfCodeAvoided( 0 )]
        [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof( ThreadingInstrumentationPolicy ) )]
        [PSerializable]
        public sealed class ThreadPoolEnhancements : IAspect
        {
            /// <summary>
            /// Optimization is None here because the activity name is built from args.Method.Name.
            /// </summary>
            [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0 )]
            [MulticastPointcut( MemberName = "QueueUserWorkItem" )]
            [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.None )]
            public static void QueueUserWorkItem( MethodInterceptionArgs args )
            {
                // Only calls whose first argument is a WaitCallback are instrumented; other
                // overload shapes proceed untouched and write no activities.
                if ( !( args.Arguments[0] is WaitCallback callback ) )
                {
                    args.Proceed();
                    return;
                }
                CallerInfo callerInfo = CallerInfo.GetDynamic( 1 );

                // The name comes from the intercepted method, so a call to QueueUserWorkItem logs
                // ThreadPool.QueueUserWorkItem.
                using ( LogActivity<SemanticMessage<MethodInfo>> activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "ThreadPool." + args.Method.Name, ("Method", callback.GetMethodInfo()) ), initiatorActivityOptions, callerInfo ) )
                {
                    try
                    {
                        CorrelationCookie correlationCookie = activity.Context.CreateCorrelationCookie();

                        // Replacement callback with the WaitCallback signature; the pool passes it
                        // the caller's original state, which it forwards unchanged.
                        void ChildAction( object state )
                        {
                            using ( LogActivity<SemanticMessage<MethodInfo>> childActivity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Execute", ("Method", callback.GetMethodInfo()) ), taskActivityOptions, callerInfo ) )
                            {
                                try
                                {
                                    // Correlation is applied before the user callback so its
                                    // entries link back to the queuing activity.
                                    childActivity.Context.SetCorrelation( correlationCookie );
                                    callback( state );

                                    childActivity.SetSuccess();
                                }
                                catch ( Exception exception )
                                {
                                    childActivity.SetException( exception );
                                    // Rethrown on the pool thread after logging, so the exception
                                    // behaves as it would for the unwrapped callback.
                                    throw;
                                }
                            }
                        }

                        // Swapping the argument before Proceed is what makes the pool run the
                        // wrapper; the state argument stays in place and reaches ChildAction.
                        args.Arguments[0] = (WaitCallback) ChildAction;
                        args.Proceed();

                        // As with Task.Run, the launcher activity only reports that the work was
                        // queued; the callback's result appears on the child activity.
                        activity.SetOutcome( LogLevel.Debug, SemanticMessageBuilder.Semantic( "Enqueued" ) );
                    }
                    catch ( Exception exception )
                    {
                        activity.SetException( exception );
                        throw;
                    }
                }
            }
        }
    }
}
