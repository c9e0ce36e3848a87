/*
 * Logs thread and task activity by attaching nested aspects to Task, Task<>, TaskFactory,
 * TaskFactory<> and ThreadPool through the assembly-level ProvideAspects. Wait, WaitAll and
 * WaitAny open a wait activity, record what is awaited and close it as a success or a timeout.
 * Task.Run overloads and QueueUserWorkItem open a launcher activity and create a correlation
 * cookie. They wrap the delegate so the activity it opens on the worker thread is correlated with
 * the launcher. Launched and combined tasks, and tasks returned by intercepted methods, are
 * recorded in TaskInfoRegistry. Every advice shares one static logger, three activity option sets
 * and GetCallerInfo, which walks the stack to locate the user call site.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Serialization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Diagnostics.ThreadingInstrumentation
{
  /// <summary>
  /// Applies once per assembly and needs the diagnostics weaver at build time; its only work at
  /// build time is ProvideAspects, and at run time the static advice methods below.
  /// </summary>
  [AttributeUsage( AttributeTargets.Assembly )]
  [LinesOfCodeAvoided( 0 )]
  [RequirePostSharp( "PostSharp.Patterns.Diagnostics.Weaver", null )]
  [Serializer( typeof(ThreadingInstrumentationPolicy.Serializer) )]
  public sealed class ThreadingInstrumentationPolicy : AssemblyLevelAspect, IAspectProvider
  {
#pragma warning disable 1591
    /// <summary>
    /// Ordered after the policy that provides it; its advices match members of Task and
    /// Task&lt;&gt; by name (Wait, WaitAll, WaitAny, WhenAny, WhenAll) or by the Run signatures
    /// below.
    /// </summary>
    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof (ThreadingInstrumentationPolicy) )]
    [LinesOfCodeAvoided( 0 )]
    [Serializer( typeof(TaskEnhancements.Serializer) )]
    public sealed class TaskEnhancements : IAspect
    {
      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [MulticastPointcut( MemberName = "Wait" )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void Wait( MethodInterceptionArgs args )
      {
        // Caller info is taken before any activity exists, so the logged location is the user code
        // that called Wait and not a frame of this aspect.
        var callerInfo = GetCallerInfo();

        // Starts as null so the catch and finally blocks can use ?. when OpenActivity itself
        // throws.
        LogActivity activity = null;
        try
        {
          activity = logger.OpenActivity( waitActivityOptions, "Waiting for Task", ref callerInfo );
          // The instance being waited on becomes the activity's dependency, linking this wait to
          // whatever was registered for that task.
          activity.Context.SetWaitDependency( args.Instance );
          args.Proceed();

          // Wait() returns nothing and counts as success; Wait with a timeout returns a bool whose
          // false value is logged as "Timeout".
          SetWaitResult( args, activity );
        }
        catch ( Exception exception )
        {
          activity?.SetException( exception );
          // Rethrows with the original stack after the activity has recorded the exception, so the
          // caller still sees the exception Wait raised.
          throw;
        }
        finally
        {
          activity?.Dispose();
        }
      }

      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [MulticastPointcut( MemberName = "WaitAll" )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void WaitAll( MethodInterceptionArgs args )
      {
        var callerInfo = GetCallerInfo();

        // The argument is copied once into an array and written back, so the intercepted method
        // and the logged dependency use the same tasks and a sequence is not enumerated twice.
        var tasks= ( (IEnumerable<Task>) args.Arguments[0] ).ToArray();
        args.Arguments[0] = tasks;

        LogActivity activity = null;
        try
        {
          activity = logger.OpenActivity( waitActivityOptions, "Waiting for all of {TaskCount} tasks", tasks.Length , ref callerInfo );
          // The dependency is one combined record for all tasks, not one dependency per task.
          activity.Context.SetWaitDependency( TaskInfo.ForWhenAll( tasks ) );
          args.Proceed();

          // A WaitAll overload that returns false is logged as "Timeout"; void overloads log
          // success.
          SetWaitResult( args, activity );
        }
        catch ( Exception exception )
        {
          activity?.SetException( exception );
          throw;
        }
        finally
        {
          activity?.Dispose();
        }
      }

      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [MulticastPointcut( MemberName = "WaitAny" )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void WaitAny( MethodInterceptionArgs args )
      {
        var callerInfo = GetCallerInfo();

        // Same copy-and-write-back step as WaitAll, so the count in the message matches the tasks
        // actually waited on.
        var tasks = ( (IEnumerable<Task>) args.Arguments[0] ).ToArray();
        args.Arguments[0] = tasks;

        LogActivity activity = null;
        try
        {
          activity = logger.OpenActivity( waitActivityOptions, "Waiting for any of {TaskCount} tasks", tasks.Length, ref callerInfo );
          // The dependency represents "any one of" the tasks, matching WaitAny's semantics.
          activity.Context.SetWaitDependency( TaskInfo.ForWhenAny( tasks ) );
          args.Proceed();

          // WaitAny returns the index of the completed task; a negative index is logged as
          // "Timeout".
          SetWaitResult( args, activity );
        }
        catch ( Exception exception )
        {
          activity?.SetException( exception );
          throw;
        }
        finally
        {
          activity?.Dispose();
        }
      }

      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [MulticastPointcut( MemberName = "WhenAny" )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void WhenAny( MethodInterceptionArgs args )
      {
        // Proceeds first, because only after the call does ReturnValue hold the combined task to
        // register.
        args.Proceed();
        // A lazy sequence is not enumerated again, which would run its projection a second time.
        Task[] tasks = args.Arguments[0] as Task[] ?? ( args.Arguments[0] as IReadOnlyCollection<Task> )?.ToArray();
        // When the argument is neither an array nor a read-only collection, the returned task is
        // left unregistered and the call result is unchanged.
        if ( tasks != null )
          TaskInfoRegistry.RegisterTaskInfo( (Task) args.ReturnValue, TaskInfo.ForWhenAny( tasks ) );
      }

      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [MulticastPointcut( MemberName = "WhenAll" )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void WhenAll( MethodInterceptionArgs args )
      {
        // As in WhenAny, the combined task must exist before it can be registered.
        args.Proceed();
        // A lazy sequence is not enumerated again, which would run its projection a second time.
        Task[] tasks = args.Arguments[0] as Task[] ?? ( args.Arguments[0] as IReadOnlyCollection<Task> )?.ToArray();
        // The WhenAll record is keyed by the combined task, so a later wait on that task can
        // resolve to all of its components.
        if ( tasks != null )
          TaskInfoRegistry.RegisterTaskInfo( (Task) args.ReturnValue, TaskInfo.ForWhenAll( tasks ) );
      }

      /// <summary>
      /// This advice never calls Proceed: the task assigned to returnValue becomes the result of
      /// the intercepted Run call and comes from RunImpl's own Task.Run.
      /// </summary>
      [MatchPointcut( "Run" )]
      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreEventArgs | MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void Run_Action
        ( [Argument( 0 )] Action action, [ReturnValue] out Task returnValue )
      {
        // CancellationToken.None gives the same behavior as the overload without a token.
        returnValue = RunImpl(action, CancellationToken.None);
      }

      [MatchPointcut( "Run" )]
      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreEventArgs | MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void Run_Action_CancellationToken( [Argument( 0 )] Action action, [Argument( 1 )] CancellationToken cancellationToken, [ReturnValue] out Task returnValue )
      {
        returnValue = RunImpl( action, cancellationToken );
      }

      [MatchPointcut( "Run" )]
      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreEventArgs | MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void Run_FuncOfTask
        ( [Argument( 0 )] Func<Task> action, [ReturnValue] out Task returnValue )
      {
        // A Func<Task> goes to RunImplAsync so the logged child activity lasts until the inner
        // task completes, not just until it is returned.
        returnValue = RunImplAsync( action, CancellationToken.None );
      }

      [MatchPointcut( "Run" )]
      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreEventArgs | MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void Run_FuncOfTask_CancellationToken
        ( [Argument( 0 )] Func<Task> action, [Argument( 1 )] CancellationToken cancellationToken, [ReturnValue] out Task returnValue )
      {
        returnValue = RunImplAsync( action, cancellationToken );
      }

      [MatchPointcut( "Run" )]
      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreEventArgs | MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void Run_Generic_Func<T>
        ( [Argument( 0 )] Func<T> action, [ReturnValue] out Task<T> returnValue )
      {
        // The generic overload keeps the result type, so the caller still receives a Task<T>
        // carrying the delegate's value.
        returnValue = RunImpl( action, CancellationToken.None );
      }

      [MatchPointcut( "Run" )]
      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreEventArgs | MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void Run_Generic_Func_CancellationToken<T>
        ( [Argument( 0 )] Func<T> action, [Argument( 1 )] CancellationToken cancellationToken, [ReturnValue] out Task<T> returnValue )
      {
        returnValue = RunImpl( action, cancellationToken );
      }

      [MatchPointcut( "Run" )]
      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreEventArgs | MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void Run_Generic_FuncOfTask<T>
        ( [Argument( 0 )] Func<Task<T>> action, [ReturnValue] out Task<T> returnValue )
      {
        // Func<Task<T>> also goes to the async path, which awaits the inner task and returns its
        // result.
        returnValue = RunImplAsync( action, CancellationToken.None );
      }

      [MatchPointcut( "Run" )]
      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreEventArgs | MethodInterceptionAdviceOptimizations.IgnoreGetMethod )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0, SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None )]
      public static void Run_Generic_FuncOfTask_CancellationToken<T>
        ( [Argument( 0 )] Func<Task<T>> action, [Argument( 1 )] CancellationToken cancellationToken, [ReturnValue] out Task<T> returnValue )
      {
        returnValue = RunImplAsync( action, cancellationToken );
      }

      /// <summary>
      /// Opens a launcher activity on the calling thread, schedules a wrapped delegate, registers
      /// the task and closes the launcher as "Enqueued"; the delegate's own activity is opened
      /// later on the worker thread.
      /// </summary>
      private static Task RunImpl( Action action, CancellationToken cancellationToken )
      {
        // Skips one extra frame for RunImpl itself; frames of this namespace are filtered anyway,
        // so this only moves the eight-frame search window one frame up.
        var acall = GetCallerInfo( 1 );
        LogActivity activity = null;
        try
        {

          activity = logger.OpenActivity( initiatorActivityOptions, "Task.Run({Delegate})", action.GetMethodInfo(), ref acall );
          // The cookie is captured by the lambda below; it is the only link between the launcher
          // activity and the activity on the worker thread.
          var cookie = activity.Context.CreateCorrelationCookie();

          var task = Task.Run(
          () =>
          {
            LogActivity childActivity = null;
            try
            {
              // The worker activity reuses the caller info captured on the launching thread, so it
              // reports where Task.Run was called and not a thread-pool frame.
              childActivity = logger.OpenActivity( taskActivityOptions, "{Delegate}", action.GetMethodInfo(), ref acall );
              childActivity.Context.SetCorrelation( cookie );

              // An exception from the user delegate is logged on the child activity and rethrown,
              // so the task still faults with it.
              action();

              childActivity.SetSuccess();
            }
            catch ( Exception exception )
            {
              childActivity?.SetException( exception );
              throw;
            }
            finally
            {
              childActivity?.Dispose();
            }
          },
          cancellationToken );

          // Runs after Task.Run returns, so the task may already be running or finished when its
          // launcher context is registered.
          TaskInfoRegistry.RegisterTaskInfo( task, TaskInfo.ForCorrelatedContext( cookie.ParentContext ) );
          // The launcher closes as soon as the task is scheduled; its lifetime does not include
          // the task's execution.
          activity.SetSuccess( "Enqueued" );

          return task;
        }
        catch ( Exception exception )
        {
          // Covers failures of OpenActivity, cookie creation or Task.Run on the calling thread;
          // exceptions from the delegate stay inside the task.
          activity?.SetException( exception );
          throw;
        }
        finally
        {
          activity?.Dispose();
        }
      }

      private static Task<T> RunImpl<T>( Func<T> action, CancellationToken cancellationToken )
      {
        // Unlike the non-generic RunImpl, no extra frame is skipped; the namespace filter still
        // skips this method's frames.
        var acall = GetCallerInfo();
        LogActivity activity = null;
        try
        {

          activity = logger.OpenActivity( initiatorActivityOptions, "Task<{ReturnType}>.Run({Delegate})", typeof(T), action.GetMethodInfo(), ref acall );
          var cookie = activity.Context.CreateCorrelationCookie();

          var task = Task.Run(
          () =>
          {
            LogActivity childActivity = null;
            try
            {
              childActivity = logger.OpenActivity( taskActivityOptions, "{Delegate}", action.GetMethodInfo(), ref acall );
              childActivity.Context.SetCorrelation( cookie );
              
              // The value is kept so the child activity can be closed as successful before it is
              // returned to the task.
              var result = action();

              childActivity.SetSuccess();

              return result;
            }
            catch ( Exception exception )
            {
              childActivity?.SetException( exception );
              throw;
            }
            finally
            {
              childActivity?.Dispose();
            }
          },
          cancellationToken );

          TaskInfoRegistry.RegisterTaskInfo( task, TaskInfo.ForCorrelatedContext( cookie.ParentContext ) );
          activity.SetSuccess( "Enqueued" );

          return task;
        }
        catch ( Exception exception )
        {
          activity?.SetException( exception );
          throw;
        }
        finally
        {
          activity?.Dispose();
        }
      }

      /// <summary>
      /// Because the lambda is async, Task.Run returns a task that completes with the inner task,
      /// and the child activity stays open across its awaits.
      /// </summary>
      private static Task RunImplAsync( Func<Task> function, CancellationToken cancellationToken )
      {
        var callerInfo = GetCallerInfo();
        LogActivity activity = null;
        try
        {
          activity = logger.OpenActivity( initiatorActivityOptions, "Task.Run({Delegate})", function.GetMethodInfo(), ref callerInfo );
          var correlationCookie = activity.Context.CreateCorrelationCookie();

          var runTask = Task.Run(
            async () =>
            {
              LogActivity childActivity = null;
              try
              {
                childActivity = logger.OpenActivity( taskActivityOptions, "{Delegate}", function.GetMethodInfo(), ref callerInfo );
                childActivity.Context.SetCorrelation( correlationCookie );
                // The child activity is disposed only after the awaited task finishes, so its
                // duration includes any time spent suspended.
                await function();

                childActivity.SetSuccess();
              }
              catch ( Exception exception )
              {
                childActivity?.SetException( exception );
                throw;
              }
              finally
              {
                childActivity?.Dispose();
              }
            },
            cancellationToken );

          // The task registered is the one returned to the caller, and it completes only after the
          // inner task does.
          TaskInfoRegistry.RegisterTaskInfo( runTask, TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );
          activity.SetSuccess( "Enqueued" );

          return runTask;
        }
        catch ( Exception exception )
        {
          activity?.SetException( exception );
          throw;
        }
        finally
        {
          activity?.Dispose();
        }
      }

      private static Task<T> RunImplAsync<T>( Func<Task<T>> function, CancellationToken cancellationToken )
      {
        var callerInfo = GetCallerInfo();
        LogActivity activity = null;
        try
        {
          // The message records the result type T alongside the delegate, mirroring the
          // synchronous generic overload.
          activity = logger.OpenActivity( initiatorActivityOptions, "Task<{ReturnType}>.Run({Delegate})", typeof ( T ), function.GetMethodInfo(), ref callerInfo );
          var correlationCookie = activity.Context.CreateCorrelationCookie();

          var runTask = Task.Run(
            async () =>
            {
              LogActivity childActivity = null;
              try
              {
                childActivity = logger.OpenActivity( taskActivityOptions, "{Delegate}", function.GetMethodInfo(), ref callerInfo );
                childActivity.Context.SetCorrelation( correlationCookie );
                // An exception from the awaited task is caught below, logged on the child activity
                // and rethrown, so runTask faults with it.
                var result = await function();

                childActivity.SetSuccess();
                return result;
              }
              catch ( Exception exception )
              {
                childActivity?.SetException( exception );
                throw;
              }
              finally
              {
                childActivity?.Dispose();
              }
            },
            cancellationToken );
          
          TaskInfoRegistry.RegisterTaskInfo( runTask, TaskInfo.ForCorrelatedContext( correlationCookie.ParentContext ) );
          activity.SetSuccess( "Enqueued" );

          return runTask;
        }
        catch ( Exception exception )
        {
          activity?.SetException( exception );
          throw;
        }
        finally
        {
          activity?.Dispose();
        }
      }

      /// <summary>
      /// Used by ProvideAspects; the aspect has no instance state, as all advices are static.
      /// </summary>
      public TaskEnhancements()
      {
      }

      /// <summary>
      /// Serialization constructor; the serializer calls it with a null context.
      /// </summary>
      protected TaskEnhancements( PortableFormatterConstructorContext context )
      {
      }

      /// <summary>
      /// Nothing is written or read because the aspect has no fields; deserialization only builds a
      /// new instance.
      /// </summary>
      public class Serializer : ReferenceTypeSerializer
      {
        public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
        }

        public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
        {
        }

        public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
        {
          return new TaskEnhancements( null );
        }
      }
    }

    /// <summary>
    /// Holds only constructors and a serializer that stores no state.
    /// </summary>
    [LinesOfCodeAvoided( 0 )]
    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof ( ThreadingInstrumentationPolicy ) )]
    [Serializer( typeof ( ThreadEnhancements.Serializer ) )]
    public sealed class ThreadEnhancements : IAspect
    {
      public ThreadEnhancements()
      {
      }

      protected ThreadEnhancements( PortableFormatterConstructorContext context )
      {
      }

      public class Serializer : ReferenceTypeSerializer
      {
        public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
        }

        public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
        {
        }

        public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
        {
          return new ThreadEnhancements( null );
        }
      }
    }

    /// <summary>
    /// Provided for TaskFactory and TaskFactory&lt;&gt;; like the other nested aspects it stores no
    /// state and rebuilds itself through the serializer.
    /// </summary>
    [Serializer( typeof ( TaskFactoryEnhancements.Serializer ) )]
    [LinesOfCodeAvoided( 0 )]
    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof ( ThreadingInstrumentationPolicy ) )]
    public sealed class TaskFactoryEnhancements : IAspect
    {
      public TaskFactoryEnhancements()
      {
      }

      protected TaskFactoryEnhancements( PortableFormatterConstructorContext context )
      {
      }

      public class Serializer : ReferenceTypeSerializer
      {
        public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
        }

        public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
        {
        }

        public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
        {
          return new TaskFactoryEnhancements( null );
        }
      }
    }
    
    /// <summary>
    /// Wraps callbacks queued on the thread pool so their execution is logged as a task correlated
    /// with the queuing call.
    /// </summary>
    [LinesOfCodeAvoided( 0 )]
    [Serializer( typeof ( ThreadPoolEnhancements.Serializer ) )]
    [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof ( ThreadingInstrumentationPolicy ) )]
    public sealed class ThreadPoolEnhancements : IAspect
    {
      [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.None )]
      [MulticastPointcut( MemberName = "QueueUserWorkItem" )]
      [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
      [OnMethodInvokeAdvice( LinesOfCodeAvoided = 0 )]
      public static void QueueUserWorkItem( MethodInterceptionArgs args )
      {
        // Only a WaitCallback argument is wrapped; any other callback type goes to the original
        // method untouched and nothing is logged.
        if ( !( args.Arguments[0] is WaitCallback waitCallback ) )
        {
          args.Proceed();
          return;
        }
        var callerInfo = GetCallerInfo();

        LogActivity activity = null;
        try
        {
          // The message is built from the intercepted method's name, with the callback's
          // MethodInfo as the {Delegate} value.
          activity = logger.OpenActivity( initiatorActivityOptions, "ThreadPool." + args.Method.Name + "({Delegate})", waitCallback.GetMethodInfo(), ref callerInfo );
          var cookie = activity.Context.CreateCorrelationCookie();

          // The wrapper opens the child activity on the pool thread, applies the cookie, then runs
          // the original callback with the same state object.
          WaitCallback newCallback = state =>
          {
            LogActivity childActivity = null;

            try
            {
              childActivity = logger.OpenActivity( taskActivityOptions, "{Delegate}", waitCallback.GetMethodInfo(), ref callerInfo );
              childActivity.Context.SetCorrelation( cookie );
              waitCallback( state );

              childActivity.SetSuccess();
            }
            catch ( Exception exception )
            {
              childActivity?.SetException( exception );
              throw;
            }
            finally
            {
              childActivity?.Dispose();
            }
          };

          // Replacing the argument before Proceed is what makes the pool run the wrapper instead
          // of the caller's callback.
          args.Arguments[0] = newCallback;
          args.Proceed();

          // No TaskInfoRegistry entry is made here, since queuing a work item yields no task to
          // key it by.
          activity.SetSuccess( "Enqueued" );
        }
        catch ( Exception exception )
        {
          activity?.SetException( exception );
          throw;
        }
        finally
        {
          activity?.Dispose();
        }
      }

      public ThreadPoolEnhancements()
      {
      }

      protected ThreadPoolEnhancements( PortableFormatterConstructorContext context )
      {
      }

      public class Serializer : ReferenceTypeSerializer
      {
        public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
        {
        }

        public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
        {
        }

        public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
        {
          return new ThreadPoolEnhancements( null );
        }
      }
    }

    /// <summary>
    /// Recreates the policy with the serialization constructor; the policy has no instance state to
    /// write.
    /// </summary>
    public class Serializer : ReferenceTypeSerializer
    {
      public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
      {
      }

      public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
      {
      }

      public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
      {
        return new ThreadingInstrumentationPolicy( null );
      }
    }

#pragma warning restore 1591        

    /// <summary>
    /// Static and shared by the policy and every nested aspect, so all activities come from the
    /// same "Trace" logger.
    /// </summary>
    private static readonly Logger logger = Logger.GetLogger( "Trace", typeof(ThreadingInstrumentationPolicy) );

    /// <summary>
    /// These three option sets mark an activity as a wait, a launch, or the launched work itself.
    /// </summary>
    private static readonly LogActivityOptions waitActivityOptions = new LogActivityOptions { Kind = LogActivityKind.Wait };
    private static readonly LogActivityOptions initiatorActivityOptions = new LogActivityOptions {Kind = LogActivityKind.TaskLauncher};
    private static readonly LogActivityOptions taskActivityOptions = new LogActivityOptions {Kind = LogActivityKind.Task};

    /// <summary>
    /// Returns the first frame within eight stack frames that has a source file and belongs to
    /// neither PostSharp.Aspects nor this namespace, or an empty CallerInfo.
    /// </summary>
    private static CallerInfo GetCallerInfo( int skipFrames = 0 )
    {
      // Offset 2 skips this method's frame and that of its direct caller; with skipFrames 1 the
      // frames checked are 3 through 10.
      for (int offset = 2; offset < 10; offset++)
      {
        // Requesting file info means frames without symbols report no file name and are rejected
        // below.
        var frame = new StackFrame( skipFrames + offset, true );

        var method = frame.GetMethod();

        // A null method means the walk went past the top of the stack, so the search stops early.
        if ( method == null )
          break;

        // Nested aspect classes report this same namespace, so their frames are rejected too; a
        // user method in a file with symbols is the first frame accepted.
        if ( !string.IsNullOrEmpty( frame.GetFileName() ) &&
            !( method.DeclaringType?.Namespace ?? string.Empty ).StartsWith( "PostSharp.Aspects", StringComparison.Ordinal ) &&
            !string.Equals( method.DeclaringType?.Namespace, typeof(ThreadingInstrumentationPolicy).Namespace, StringComparison.Ordinal ) )
        {
          return new CallerInfo(
            method?.DeclaringType, method?.Name,
            frame.GetFileName(), frame.GetFileLineNumber(), frame.GetFileColumnNumber() );
        }
      }

      // Reached when no frame qualifies; the empty CallerInfo still lets activities be logged.
      return new CallerInfo();
    }

    /// <summary>
    /// Maps the intercepted return value to a result: an int 2 from WaitAny logs success and -1
    /// logs "Timeout"; a bool false logs "Timeout"; a null from a void Wait becomes true and logs
    /// success.
    /// </summary>
    private static void SetWaitResult( MethodInterceptionArgs args, LogActivity activity )
    {
      if ( args.ReturnValue is int index ? index >= 0 : (bool?) args.ReturnValue ?? true )
        activity.SetSuccess();
      else
        activity.SetSuccess( "Timeout" );
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ThreadingInstrumentationPolicy"/> class.
    /// </summary>
    public ThreadingInstrumentationPolicy()
    {
    }

    /// <summary>
    /// Ignores targetElement and yields the same five aspect instances each time, one new object
    /// per target type; Task and Task&lt;&gt; each get their own TaskEnhancements.
    /// </summary>
    IEnumerable<AspectInstance> IAspectProvider.ProvideAspects( object targetElement )
    {
      yield return new AspectInstance( typeof (Task), new TaskEnhancements() );
      yield return new AspectInstance( typeof (Task<>), new TaskEnhancements() );

      yield return new AspectInstance( typeof (TaskFactory), new TaskFactoryEnhancements() );
      yield return new AspectInstance( typeof (TaskFactory<>), new TaskFactoryEnhancements() );

      yield return new AspectInstance( typeof ( ThreadPool), new ThreadPoolEnhancements() );
    }

    /// <param name="context"><see cref="PortableFormatterConstructorContext"/></param>
    protected ThreadingInstrumentationPolicy( PortableFormatterConstructorContext context )
    {
    }

    /// <summary>
    /// Applies to methods that return a task; it records which method produced that task and from
    /// where it was called.
    /// </summary>
    [MethodReturningTaskPointcut]
    [OnMethodInvokeAdvice( SemanticallyAdvisedMethodKinds = SemanticallyAdvisedMethodKinds.None, LinesOfCodeAvoided = 0 )]
    [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.None )]
    [DebuggerAspectMethod( DebuggerStepOverAspectBehavior.RunToTarget )]
    public static void InterceptMethodsReturningTask( MethodInterceptionArgs args )
    {
      // Proceeds first so ReturnValue holds the task; if the method throws, nothing is registered
      // and the exception propagates.
      args.Proceed();
      // Taken after Proceed, when the stack is back at the depth of the intercepted call.
      var callerCallbackInfo = GetCallerInfo();

      // The registry entry ties the returned task to its method and call site so later wait
      // activities can identify it.
      TaskInfoRegistry.RegisterMethod( (Task) args.ReturnValue, (MethodInfo) args.Method, callerCallbackInfo );
    }
  }
}
