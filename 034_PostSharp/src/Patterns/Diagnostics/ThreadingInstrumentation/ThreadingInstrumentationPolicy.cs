/*
 * Instruments asynchronous work so that launching, running and waiting on tasks and thread-pool
 * work items produce correlated log activities. The assembly-level policy supplies aspect
 * instances for Task, Task<>, TaskFactory, TaskFactory<> and ThreadPool, and also intercepts
 * methods that return a task to register them in TaskInfoRegistry. Launch advices open an
 * initiator activity and create a correlation cookie. They then replace the user delegate with a
 * wrapper that opens a task activity on the worker and links it back through the cookie. Wait
 * advices open a wait activity with a dependency on the awaited tasks and mark it as a timeout or
 * a success from the return value. Every aspect class carries a nested Serializer that stores no
 * fields and rebuilds the instance through its protected constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Custom.Messages;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Diagnostics.ThreadingInstrumentation
{
    /// <summary>
    /// Assembly-level aspect whose own logic is supplying the thread-related aspect instances and
    /// intercepting task-returning methods; it has no instance state, so its Serializer writes and
    /// reads nothing.
    /// </summary>
    [Serializer(typeof(ThreadingInstrumentationPolicy.Serializer))]
    [RequirePostSharp( "PostSharp.Patterns.Diagnostics.Weaver", null )]
    [LinesOfCodeAvoided(0)]
    [AttributeUsage( AttributeTargets.Assembly )]
    public sealed class ThreadingInstrumentationPolicy : AssemblyLevelAspect, IAspectProvider
    {
        /// <summary>
        /// Single log source under the "Trace" role, shared by every advice in this class and its
        /// nested aspects.
        /// </summary>
        private static readonly LogSource logSource = LogSourceFactory.ForRole("Trace").GetLogSource( typeof(ThreadingInstrumentationPolicy) );
        /// <summary>
        /// Options for activities that cover a blocking wait (Wait, WaitAny, WaitAll); read-only
        /// and shared by all calls.
        /// </summary>
        private static readonly OpenActivityOptions waitActivityOptions = new OpenActivityOptions() { Kind = LogActivityKind.Wait };
        /// <summary>
        /// Options for the activity opened at the point where work is handed off (Task.Run,
        /// QueueUserWorkItem).
        /// </summary>
        private static readonly OpenActivityOptions initiatorActivityOptions = new OpenActivityOptions() { Kind = LogActivityKind.TaskLauncher };
        /// <summary>
        /// Options for the activity opened on the worker side around the user delegate itself.
        /// </summary>
        private static readonly OpenActivityOptions taskActivityOptions = new OpenActivityOptions() { Kind = LogActivityKind.Task };

        /// <summary>
        /// Constructor used when the attribute is applied to an assembly.
        /// </summary>
        public ThreadingInstrumentationPolicy()
        {
        }

        /// <summary>
        /// Constructor used by Serializer.CreateInstance; the context is ignored because there is
        /// nothing to restore.
        /// </summary>
        protected ThreadingInstrumentationPolicy( PortableFormatterConstructorContext context )
        {
        }

        /// <summary>
        /// Yields five aspect instances whatever targetElement is, so the same set is provided for
        /// any element the policy is applied to. Each target type receives its own new instance.
        /// </summary>
        IEnumerable<AspectInstance> IAspectProvider.ProvideAspects(object targetElement)
        {
            // Instrument all Task and TaskFactory methods
            yield return new AspectInstance( typeof(Task), new TaskEnhancements() );
            // The generic definition is listed separately from the non-generic type, and it gets
            // its own TaskEnhancements instance.
            yield return new AspectInstance( typeof(Task<>), new TaskEnhancements() );
            yield return new AspectInstance( typeof(TaskFactory), new TaskFactoryEnhancements() );
            yield return new AspectInstance( typeof(TaskFactory<>), new TaskFactoryEnhancements() );

            // Instrument some ThreadPool methods.
            yield return new AspectInstance( typeof(ThreadPool), new ThreadPoolEnhancements() );
        }

        /// <summary>
        /// Intercepts methods that return a task.
        /// </summary>
        [MethodReturningTaskPointcut]
        [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
        [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.None)]
        [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
        public static void InterceptMethodsReturningTask( MethodInterceptionArgs args )
        {
            // Proceeds first so that the task exists before it is registered; if the target
            // throws, the exception propagates and nothing is registered.
            args.Proceed();

            // Caller information is taken after the call returns and is stored with the task so
            // the registry can attribute it to a call site.
            var callerInfo = CallerInfo.GetDynamic( 1 );

            // The casts rely on the pointcut selecting only methods that return a task; a null
            // return value is passed to the registry as is.
            TaskInfoRegistry.RegisterMethod( (Task)args.ReturnValue, (MethodInfo)args.Method, callerInfo );
        }

        /// <summary>
        /// Aspect with no advice members, only the constructors and serializer; it is ordered after
        /// the policy aspect.
        /// </summary>
        [LinesOfCodeAvoided(0)]
        [Serializer(typeof(ThreadingInstrumentationPolicy.ThreadEnhancements.Serializer))]
        [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(ThreadingInstrumentationPolicy))]
        public sealed class ThreadEnhancements : IAspect
        {
            /// <summary>
            /// Public constructor for ordinary creation of the aspect.
            /// </summary>
            public ThreadEnhancements()
            {

            }

            /// <summary>
            /// Constructor reached only through Serializer.CreateInstance; the context argument is
            /// not read.
            /// </summary>
            protected ThreadEnhancements(PortableFormatterConstructorContext context)
            {
            }

            /// <summary>
            /// Serializer for a stateless aspect: nothing is written or read, and CreateInstance
            /// alone reconstructs it.
            /// </summary>
            public class Serializer : ReferenceTypeSerializer
            {
                public Serializer()
                {

                }

                /// <summary>
                /// Writes no arguments because the aspect has no fields.
                /// </summary>
                public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
                                                     IArgumentsWriter initializationArguments)
                {
                    // The cast only checks the type; any other object throws InvalidCastException.
                    ThreadEnhancements that = (ThreadEnhancements)obj;
                }

                /// <summary>
                /// Nothing to restore after creation.
                /// </summary>
                public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
                {
                    ThreadEnhancements that = (ThreadEnhancements)obj;
                }

                /// <summary>
                /// Ignores both the requested type and the stored arguments.
                /// </summary>
                public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
                {
                    // Passes a null context, which the protected constructor does not use.
                    return new ThreadEnhancements((PortableFormatterConstructorContext)null);
                }
            }
        }

        /// <summary>
        /// Aspect for TaskFactory and TaskFactory&lt;&gt; with no advice members of its own,
        /// ordered after the policy aspect; it follows the same stateless serialization pattern.
        /// </summary>
        [LinesOfCodeAvoided(0)]
        [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(ThreadingInstrumentationPolicy))]
        [Serializer(typeof(ThreadingInstrumentationPolicy.TaskFactoryEnhancements.Serializer))]
        public sealed class TaskFactoryEnhancements : IAspect
        {
            /// <summary>
            /// Public constructor used by ProvideAspects.
            /// </summary>
            public TaskFactoryEnhancements()
            {

            }

            /// <summary>
            /// Constructor reached only through the serializer; the context is ignored.
            /// </summary>
            protected TaskFactoryEnhancements(PortableFormatterConstructorContext context)
            {
            }

            /// <summary>
            /// Stateless serializer; only CreateInstance does work.
            /// </summary>
            public class Serializer : ReferenceTypeSerializer
            {
                public Serializer()
                {

                }

                public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
                                                     IArgumentsWriter initializationArguments)
                {
                    // Type check only; no fields are written.
                    TaskFactoryEnhancements that = (TaskFactoryEnhancements)obj;
                }

                public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
                {
                    // Type check only; no fields are read.
                    TaskFactoryEnhancements that = (TaskFactoryEnhancements)obj;
                }

                public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
                {
                    // Rebuilds the aspect with a null context.
                    return new TaskFactoryEnhancements((PortableFormatterConstructorContext)null);
                }
            }
        }

        /// <summary>
        /// Aspect for ThreadPool that wraps queued work items so that the enqueue and the later
        /// execution are logged as two correlated activities.
        /// </summary>
        [Serializer(typeof(ThreadingInstrumentationPolicy.ThreadPoolEnhancements.Serializer))]
        [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(ThreadingInstrumentationPolicy))]
        [LinesOfCodeAvoided(0)]
        public sealed class ThreadPoolEnhancements : IAspect
        {
            /// <summary>
            /// Public constructor used by ProvideAspects.
            /// </summary>
            public ThreadPoolEnhancements()
            {

            }

            /// <summary>
            /// Constructor reached only through the serializer; the context is ignored.
            /// </summary>
            protected ThreadPoolEnhancements(PortableFormatterConstructorContext context)
            {
            }

            /// <summary>
            /// Intercepts every member named QueueUserWorkItem, so the body must handle overloads
            /// whose first argument is not a WaitCallback.
            /// </summary>
            [MulticastPointcut( MemberName = "QueueUserWorkItem" )]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.None )]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0)]
            public static void QueueUserWorkItem( MethodInterceptionArgs args )
            {
                // Only a WaitCallback first argument is wrapped; any other first argument,
                // including null, goes through unchanged and produces no activity.
                if ( !( args.Arguments[0] is WaitCallback callback ) )
                {
                    args.Proceed();
                    return;
                }
                // Caller information is captured once here and reused by both the initiator
                // activity and the Execute activity on the pool thread.
                var callerInfo = CallerInfo.GetDynamic(1);

                // The initiator activity covers only the enqueue call; it is disposed when this
                // advice returns, which can happen before the callback runs.
                using ( var activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "ThreadPool." + args.Method.Name, ("Method", callback.GetMethodInfo()) ), initiatorActivityOptions, callerInfo ) )
                {
                    // Declared before the local function so the closure shares it; the compiler
                    // accepts the capture because the delegate conversion at the argument swap
                    // comes after the assignment.
                    CorrelationCookie correlationCookie;

                    // Runs on the pool thread in place of the caller's callback and forwards the
                    // original state object unchanged.
                    void ChildAction( object state )
                    {
                        using ( var activity1 = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Execute", ("Method", callback.GetMethodInfo()) ), taskActivityOptions, callerInfo ) )
                        {
                            try
                            {
                                // Correlation is set inside the try, so a failure while linking is
                                // also recorded as the outcome of the Execute activity.
                                activity1.SetCorrelation( correlationCookie );
                                // The original callback is invoked from the closure, not from the
                                // arguments, because argument 0 now holds this wrapper.
                                callback( state );
                                activity1.SetSuccess();
                            }
                            catch ( Exception e )
                            {
                                activity1.SetException( e );
                                // Rethrows with the original stack, so the pool sees the same
                                // exception it would have seen without the wrapper.
                                throw;
                            }
                        }
                    }

                    try
                    {
                        // The cookie must exist before the wrapper is handed to the pool, since
                        // the pool may run it as soon as Proceed enqueues it.
                        correlationCookie = activity.CreateCorrelationCookie();
                        // Only the callback argument is replaced; the remaining arguments, such as
                        // state, reach the real method untouched.
                        args.Arguments[0] = (WaitCallback) ChildAction;
                        args.Proceed();
                        // Recorded only when Proceed returns without throwing; the method's return
                        // value is not inspected.
                        activity.SetOutcome( LogLevel.Info, SemanticMessageBuilder.Semantic( "Enqueued" ) );
                    }
                    catch ( Exception e )
                    {
                        // A failure to enqueue is recorded on the initiator activity and then
                        // rethrown to the caller.
                        activity.SetException( e );
                        throw;
                    }
                }
            }

            public class Serializer : ReferenceTypeSerializer
            {
                public Serializer()
                {

                }

                public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
                                                     IArgumentsWriter initializationArguments)
                {
                    ThreadPoolEnhancements that = (ThreadPoolEnhancements)obj;
                }

                public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
                {
                    ThreadPoolEnhancements that = (ThreadPoolEnhancements)obj;
                }

                public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
                {
                    return new ThreadPoolEnhancements((PortableFormatterConstructorContext)null);
                }
            }
        }

        /// <summary>
        /// Aspect for Task and Task&lt;&gt; that logs waits, records combinator results in
        /// TaskInfoRegistry, and replaces Task.Run with correlated wrappers.
        /// </summary>
        [AspectTypeDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(ThreadingInstrumentationPolicy))]
        [LinesOfCodeAvoided(0)]
        [Serializer(typeof(ThreadingInstrumentationPolicy.TaskEnhancements.Serializer))]
        public sealed class TaskEnhancements : IAspect
        {
            /// <summary>
            /// Public constructor used by ProvideAspects.
            /// </summary>
            public TaskEnhancements()
            {

            }

            /// <summary>
            /// Constructor reached only through the serializer; the context is ignored.
            /// </summary>
            protected TaskEnhancements(PortableFormatterConstructorContext context)
            {
            }

            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            [MulticastPointcut( MemberName = "Wait" )]
            public static void Wait( MethodInterceptionArgs args )
            {
                // Captured before blocking so that the wait activity is attributed to the waiting
                // call site.
                var callerInfo = CallerInfo.GetDynamic( 1 );

                using ( var activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Task.Wait" ), waitActivityOptions, callerInfo ) )
                {
                    try
                    {
                        // The dependency is set before Proceed so it is already attached while the
                        // thread blocks.
                        activity.SetWaitDependency( args.Instance );
                        args.Proceed();
                        // Overloads that return void give a null return value, which SetWaitResult
                        // treats as success; a false return value from the timeout overloads
                        // becomes a Timeout warning.
                        SetWaitResult( args, activity );
                    }
                    catch ( Exception e )
                    {
                        // Failures raised by the wait, such as those from a faulted or cancelled
                        // task, are recorded and then rethrown unchanged.
                        activity.SetException( e );
                        throw;
                    }
                }
            }

            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod)]
            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [MulticastPointcut( MemberName = "WhenAny" )]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            public static void WhenAny( MethodInterceptionArgs args )
            {
                // Proceeds first because the combined task is only available as the return value.
                args.Proceed();

                // A lazy sequence is not enumerated again, which would run its projection a second time.
                Task[] tasks = args.Arguments[0] as Task[] ?? (args.Arguments[0] as IReadOnlyCollection<Task>)?.ToArray();

                // The argument is null when it was neither an array nor a read-only collection,
                // for example a lazy sequence, and then nothing is registered. A Task<TResult>[]
                // also matches Task[] through array covariance.
                if ( tasks != null )
                {
                    // Registers the combined task with WhenAny information built from the same
                    // tasks the call received.
                    TaskInfoRegistry.RegisterTaskInfo( (Task)args.ReturnValue, TaskInfo.ForWhenAny( tasks ) );
                }
            }


            [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MulticastPointcut( MemberName = "WhenAll" )]
            public static void WhenAll( MethodInterceptionArgs args )
            {
                // Proceeds first so the combined task can be read from the return value.
                args.Proceed();

                // A lazy sequence is not enumerated again, which would run its projection a second time.
                Task[] tasks = args.Arguments[0] as Task[] ?? (args.Arguments[0] as IReadOnlyCollection<Task>)?.ToArray();

                // Registration is skipped for any argument that would need enumerating again to
                // obtain its tasks.
                if ( tasks != null )
                {
                    // Links the returned task to all of its inputs, so a later wait on it can be
                    // related to each of them.
                    TaskInfoRegistry.RegisterTaskInfo( (Task)args.ReturnValue, TaskInfo.ForWhenAll( tasks ) );
                }
            }

            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [MulticastPointcut( MemberName = "WaitAny" )]
            public static void WaitAny( MethodInterceptionArgs args )
            {
                // Captured before the argument is rewritten and before any blocking.
                var callerInfo = CallerInfo.GetDynamic( 1 );
                // Materializes the tasks once; a null argument makes ToArray throw before any
                // activity is opened.
                var tasks = ((IEnumerable<Task>) args.Arguments[0]).ToArray();
                // Writes the array back, so the real method, the logged count and the dependency
                // all see the same snapshot.
                args.Arguments[0] = tasks;
                
                // TaskCount is the snapshot length; waiting on three tasks logs a TaskCount of 3.
                using ( var activity = logSource.Default.OpenActivity(  SemanticMessageBuilder.Semantic( "Task.WaitAny", ("TaskCount", tasks.Length) ), waitActivityOptions, callerInfo ) )
                {
                    try
                    {
                        // The dependency is built as a WhenAny combination, because the call
                        // returns once any single task completes.
                        activity.SetWaitDependency( TaskInfo.ForWhenAny( tasks ) );
                        args.Proceed();
                        // WaitAny returns the index of the completed task; -1 means the timeout
                        // elapsed and is logged as a warning, while an index such as 0 or 2 counts
                        // as success.
                        SetWaitResult( args, activity );
                    }
                    catch ( Exception e )
                    {
                        activity.SetException( e );
                        throw;
                    }
                }
            }

            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [MulticastPointcut(MemberName = "WaitAll")]
            public static void WaitAll( MethodInterceptionArgs args )
            {
                // Captured before the argument is rewritten and before blocking.
                var callerInfo = CallerInfo.GetDynamic( 1 );
                // Materializes the tasks once so that the count and the dependency match what is
                // waited on; a null argument throws here.
                var tasks = ((IEnumerable<Task>)args.Arguments[0]).ToArray();
                // The real method receives the array rather than the original collection object.
                args.Arguments[0] = tasks;

                // Logs the number of tasks being waited on, for example a TaskCount of 2 for two
                // tasks.
                using( var activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Task.WaitAll", ("TaskCount", tasks.Length) ), waitActivityOptions, callerInfo ) )
                {
                    try
                    {
                        // The dependency is a WhenAll combination, because every task must finish
                        // before the call returns.
                        activity.SetWaitDependency( TaskInfo.ForWhenAll( tasks ) );
                        args.Proceed();
                        // A false return value from the timeout overloads becomes a Timeout
                        // warning; the void overloads return null and count as success.
                        SetWaitResult( args, activity );
                    }
                    catch ( Exception e )
                    {
                        activity.SetException( e );
                        throw;
                    }
                }
            }

            /// <summary>
            /// Maps a wait's return value to an outcome shared by all three wait advices, whose
            /// activities differ only in their message type T.
            /// </summary>
            private static void SetWaitResult<T>( MethodInterceptionArgs args, in LogActivity<T> activity ) where T : IMessage
            {
                // Matches only a boxed false (from Wait or WaitAll) or a boxed int -1 (from
                // WaitAny); any other value, including null, is treated as success.
                if ( args.ReturnValue is false || args.ReturnValue is -1 )
                {
                    activity.SetOutcome( LogLevel.Warning, SemanticMessageBuilder.Semantic( "Timeout" ) );
                }
                else
                {
                    activity.SetSuccess();
                }
            }

            /// <summary>
            /// Each Run_ advice binds its arguments by position and sets the task through the out
            /// parameter, never calling Proceed; the task comes from the RunImpl helpers.
            /// </summary>
            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MatchPointcut( nameof(Task.Run) )]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Action( [Argument( 0 )] Action action, [ReturnValue] out Task returnValue )
            {
                // The overload without a token uses CancellationToken.None, which never cancels.
                returnValue = RunImpl( action, CancellationToken.None );
            }

            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MatchPointcut(nameof(Task.Run))]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Action_CancellationToken( [Argument( 0 )] Action action, [Argument( 1 )] CancellationToken cancellationToken, [ReturnValue] out Task returnValue )
            {
                // Passes the caller's token through to the Task.Run call inside RunImpl.
                returnValue = RunImpl( action, cancellationToken );
            }

            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MatchPointcut(nameof(Task.Run))]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_FuncOfTask( [Argument( 0 )] Func<Task> action, [ReturnValue] out Task returnValue )
            {
                // A Func<Task> goes through RunImplAsync, so the Execute activity lasts until the
                // inner task completes, not just until the delegate returns.
                returnValue = RunImplAsync( action, CancellationToken.None );
            }

            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MatchPointcut(nameof(Task.Run))]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_FuncOfTask_CancellationToken( [Argument( 0 )] Func<Task> action, [Argument( 1 )] CancellationToken cancellationToken, [ReturnValue] out Task returnValue )
            {
                // Same routing as Run_FuncOfTask, with the caller's token.
                returnValue = RunImplAsync( action, cancellationToken );
            }


            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MatchPointcut(nameof(Task.Run))]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Generic_Func<T>( [Argument( 0 )] Func<T> action, [ReturnValue] out Task<T> returnValue )
            {
                // A Func<T> is wrapped synchronously; the result value passes through the wrapper
                // into the returned task.
                returnValue = RunImpl<T>( action, CancellationToken.None );
            }

            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MatchPointcut(nameof(Task.Run))]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Generic_Func_CancellationToken<T>( [Argument( 0 )] Func<T> action, [Argument( 1 )] CancellationToken cancellationToken, [ReturnValue] out Task<T> returnValue )
            {
                // Same as Run_Generic_Func, with the caller's token.
                returnValue = RunImpl<T>( action, cancellationToken );
            }


            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MatchPointcut(nameof(Task.Run))]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Generic_FuncOfTask<T>( [Argument( 0 )] Func<Task<T>> action, [ReturnValue] out Task<T> returnValue )
            {
                // A Func<Task<T>> goes through the async wrapper so that the result of the inner
                // task reaches the returned task.
                returnValue = RunImplAsync<T>( action, CancellationToken.None );
            }

            [OnMethodInvokeAdvice(LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None)]
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [MatchPointcut(nameof(Task.Run))]
            [MethodInterceptionAdviceOptimization(MethodInterceptionAdviceOptimizations.IgnoreGetMethod | MethodInterceptionAdviceOptimizations.IgnoreEventArgs)]
            public static void Run_Generic_FuncOfTask_CancellationToken<T>( [Argument( 0 )] Func<Task<T>> action, [Argument( 1 )] CancellationToken cancellationToken, [ReturnValue] out Task<T> returnValue )
            {
                // Same as Run_Generic_FuncOfTask, with the caller's token.
                returnValue = RunImplAsync<T>( action, cancellationToken );
            }


            /// <summary>
            /// Opens the initiator activity, creates the cookie, starts the wrapped action,
            /// registers the task with its correlation context and logs Enqueued. The activity is
            /// disposed on return while the task may still be running.
            /// </summary>
            private static Task RunImpl( Action action, CancellationToken cancellationToken )
            {
                // One caller capture is shared by the initiator activity and the Execute activity
                // that the closure opens later.
                var callerInfo = CallerInfo.GetDynamic( 1 );
                // Left unassigned here; the local function captures it, and the delegate
                // conversion at Task.Run happens after the assignment.
                CorrelationCookie correlationCookie;

                // The using declaration disposes the activity at the end of the method on both
                // paths, after the catch block has recorded any exception.
                using var activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Task.Run", ("Method", action.GetMethodInfo()) ), initiatorActivityOptions, callerInfo );

                // Runs on a pool thread and wraps the caller's action in an Execute activity
                // linked to the initiator.
                void ChildAction()
                {
                    using var activity1 = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Execute", ("Method", action.GetMethodInfo()) ), taskActivityOptions, callerInfo );

                    try
                    {
                        // The link is set inside the try, so a failure while linking is also
                        // recorded as the task's exception.
                        activity1.SetCorrelation( correlationCookie );
                        action();
                        activity1.SetSuccess();
                    }
                    catch ( Exception e )
                    {
                        activity1.SetException( e );
                        // Rethrowing makes the returned task fault with the action's exception, as
                        // it would without the wrapper.
                        throw;
                    }
                }

                try
                {
                    // Created before Task.Run because ChildAction reads the cookie as soon as it
                    // starts.
                    correlationCookie = activity.CreateCorrelationCookie();
                    // If the token is already cancelled, the task is cancelled without running
                    // ChildAction, so no Execute activity is opened.
                    Task task = Task.Run( ChildAction, cancellationToken );
                    // Recording the parent context against the task lets later waits on it be
                    // related to this launch.
                    TaskInfoRegistry.RegisterTaskInfo( task, TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );
                    activity.SetOutcome( LogLevel.Info, SemanticMessageBuilder.Semantic( "Enqueued" ) );
                    return task;
                }
                catch ( Exception e )
                {
                    // Covers failures from Task.Run or from registration; the caller still
                    // receives the exception.
                    activity.SetException( e );
                    throw;
                }
            }

            /// <summary>
            /// Generic counterpart of RunImpl that carries the action's result through the wrapper
            /// into the returned task.
            /// </summary>
            private static Task<T> RunImpl<T>( Func<T> action, CancellationToken cancellationToken )
            {
                var callerInfo = CallerInfo.GetDynamic( 1 );
                CorrelationCookie correlationCookie;

                using var activity = logSource.Default.OpenActivity(
                    SemanticMessageBuilder.Semantic( "Task.Run", ("Method", action.GetMethodInfo()) ), initiatorActivityOptions, callerInfo );

                // Returns the action's result only after success has been recorded on the Execute
                // activity.
                T ChildAction()
                {
                    using var activity1 = logSource.Default.OpenActivity(
                        SemanticMessageBuilder.Semantic( "Execute", ("Method", action.GetMethodInfo()) ), taskActivityOptions, callerInfo );

                    try
                    {
                        activity1.SetCorrelation( correlationCookie );
                        var result = action();
                        activity1.SetSuccess();
                        return result;
                    }
                    catch ( Exception e )
                    {
                        activity1.SetException( e );
                        throw;
                    }
                }

                try
                {
                    // Must precede Task.Run, since the wrapper may start at once and read the
                    // cookie.
                    correlationCookie = activity.CreateCorrelationCookie();
                    // Selects the Task.Run overload for Func<T>, which yields a Task<T> holding
                    // the wrapper's result.
                    Task<T> task = Task.Run( ChildAction, cancellationToken );
                    TaskInfoRegistry.RegisterTaskInfo( task, TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );
                    activity.SetOutcome( LogLevel.Info, SemanticMessageBuilder.Semantic( "Enqueued" ) );
                    return (Task<T>)task;
                }
                catch ( Exception e )
                {
                    activity.SetException( e );
                    throw;
                }
            }

            /// <summary>
            /// Variant for a delegate that returns a task: the pool runs RunImplAsyncChild, which
            /// awaits the inner task inside the Execute activity.
            /// </summary>
            private static Task RunImplAsync( Func<Task> function, CancellationToken cancellationToken )
            {
                var callerInfo = CallerInfo.GetDynamic( 1 );
                // Starts as None and is replaced before the lambda passed to Task.Run reads it.
                var correlationCookie = CorrelationCookie.None;

                using var activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Task.Run", ("Method", function.GetMethodInfo()) ), initiatorActivityOptions, callerInfo );

                try
                {
                    correlationCookie = activity.CreateCorrelationCookie();
                    // The Task.Run overload for Func<Task> returns a proxy that completes when the
                    // task from RunImplAsyncChild does, so callers observe the inner work's
                    // completion or fault.
                    Task task = Task.Run( () => RunImplAsyncChild( function, correlationCookie, callerInfo ), cancellationToken );
                    // The registered task is that proxy, the same object returned to the caller.
                    TaskInfoRegistry.RegisterTaskInfo( task, TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );
                    activity.SetOutcome( LogLevel.Info, SemanticMessageBuilder.Semantic( "Enqueued" ) );
                    return task;
                }
                catch ( Exception e )
                {
                    // Records a failure to start or register, then rethrows.
                    activity.SetException( e );
                    throw;
                }
            }

            /// <summary>
            /// The Execute activity stays open across the await, so its outcome reflects the inner
            /// task's completion rather than the delegate's synchronous return.
            /// </summary>
            private static async Task RunImplAsyncChild( Func<Task> function, CorrelationCookie correlationCookie, CallerInfo callerInfo )
            {
                using var activity1 = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Execute", ("Method", function.GetMethodInfo()) ), taskActivityOptions, callerInfo );

                try
                {
                    activity1.SetCorrelation( correlationCookie );
                    // An exception thrown synchronously by the delegate and a fault of the awaited
                    // task both reach the catch block below.
                    await function();
                    activity1.SetSuccess();
                }
                catch ( Exception e )
                {
                    activity1.SetException( e );
                    // Rethrowing faults the task returned by this method, and through the Task.Run
                    // proxy the caller's task.
                    throw;
                }
            }

            /// <summary>
            /// Generic counterpart of RunImplAsync; the result flows from the inner task through
            /// RunImplAsyncChild&lt;T&gt; into the returned task.
            /// </summary>
            private static Task<T> RunImplAsync<T>( Func<Task<T>> function, CancellationToken cancellationToken )
            {
                var callerInfo = CallerInfo.GetDynamic( 1 );
                var correlationCookie = CorrelationCookie.None;

                using var activity = logSource.Default.OpenActivity( SemanticMessageBuilder.Semantic( "Task.Run", ("Method", function.GetMethodInfo()) ), initiatorActivityOptions, callerInfo );

                try
                {
                    correlationCookie = activity.CreateCorrelationCookie();
                    // The Task.Run overload for Func<Task<T>> returns a proxy for the Task<T>
                    // produced by RunImplAsyncChild<T>.
                    Task<T> task = Task.Run( () => RunImplAsyncChild<T>( function, correlationCookie, callerInfo ), cancellationToken );
                    TaskInfoRegistry.RegisterTaskInfo( task, TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );
                    activity.SetOutcome( LogLevel.Info, SemanticMessageBuilder.Semantic( "Enqueued" ) );
                    return (Task<T>)task;
                }
                catch ( Exception e )
                {
                    activity.SetException( e );
                    throw;
                }
            }

            /// <summary>
            /// Unlike the non-generic child, this one opens its Execute activity through
            /// logSource.Debug instead of logSource.Default.
            /// </summary>
            private static async Task<T> RunImplAsyncChild<T>( Func<Task<T>> function, CorrelationCookie correlationCookie, CallerInfo callerInfo )
            {
                using var activity1 = logSource.Debug.OpenActivity( SemanticMessageBuilder.Semantic( "Execute", ("Method", function.GetMethodInfo()) ), taskActivityOptions, callerInfo );

                try
                {
                    activity1.SetCorrelation( correlationCookie );
                    // The result is awaited inside the activity, so success is recorded only once
                    // the inner task has produced a value.
                    var result = await function();
                    activity1.SetSuccess();
                    return result;
                }
                catch ( Exception e )
                {
                    activity1.SetException( e );
                    // Rethrowing faults the returned Task<T> with the same exception.
                    throw;
                }
            }

            /// <summary>
            /// Stateless serializer for TaskEnhancements; only CreateInstance does work.
            /// </summary>
            public class Serializer : ReferenceTypeSerializer
            {
                public Serializer()
                {

                }

                public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
                                                     IArgumentsWriter initializationArguments)
                {
                    // Type check only; no fields are written.
                    TaskEnhancements that = (TaskEnhancements)obj;
                }

                public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
                {
                    // Type check only; no fields are read.
                    TaskEnhancements that = (TaskEnhancements)obj;
                }

                public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
                {
                    // Rebuilds the aspect with a null context, which the constructor ignores.
                    return new TaskEnhancements((PortableFormatterConstructorContext)null);
                }
            }
        }

        /// <summary>
        /// Serializer named in the policy's own Serializer attribute; the policy has no fields, so
        /// nothing is written or read.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public Serializer()
            {

            }

            public override void SerializeObject(object obj, IArgumentsWriter constructorArguments,
                                                 IArgumentsWriter initializationArguments)
            {
                // Casts only to verify the type; nothing is serialized.
                ThreadingInstrumentationPolicy that = (ThreadingInstrumentationPolicy)obj;
            }

            public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
            {
                // Casts only to verify the type; nothing is restored.
                ThreadingInstrumentationPolicy that = (ThreadingInstrumentationPolicy)obj;
            }

            public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
            {
                // Ignores the requested type and arguments and returns a fresh policy instance.
                return new ThreadingInstrumentationPolicy((PortableFormatterConstructorContext)null);
            }
        }
    }
}
