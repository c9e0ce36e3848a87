/*
 * Tracks how tasks relate so the logging backend can link them. TaskTracker keeps one TaskInfo per
 * task in a ConditionalWeakTable, so an entry lives only as long as its task, and GetTaskInfo
 * returns null for an unregistered task. TaskEx wraps WhenAll, WhenAny and Task.Run to register
 * either the awaited tasks or the correlation with the caller's activity. LoggedWait logs a
 * blocking wait together with its dependency.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics.Backends.Frigate
{
    internal static class TaskTracker
    {
        private static readonly ConditionalWeakTable<Task, TaskInfo> tasks = new ConditionalWeakTable<Task, TaskInfo>();

        internal static void RegisterWaitAny(Task resultingTask, Task[] awaitedTasks)
        {
            // Add throws ArgumentException if the task already has an entry.
            tasks.Add( resultingTask, new TaskInfo( AggregateTaskKind.WaitAny, awaitedTasks ) );
        }

        internal static void RegisterWaitAll(Task resultingTask, Task[] awaitedTasks)
        {
            // GetValue keeps any existing entry, so registering the same task twice leaves the
            // first task list in place without throwing.
            tasks.GetValue( resultingTask, key => new TaskInfo( AggregateTaskKind.WaitAll, awaitedTasks ) );
        }

        internal static TaskInfo GetTaskInfo( Task resultingTask )
        {
            TaskInfo info;
            tasks.TryGetValue( resultingTask, out info );
            return info;
        }

        public static void RegisterTaskCorrelation( Task task, CorrelationCookie correlationCookie )
        {
            tasks.Add( task, new TaskInfo( correlationCookie.ParentContext ) );
        }
    }

    internal class TaskInfo
    {
        /// <summary>
        /// WaitAny and WaitAll entries set Tasks and leave Context null; CorrelatedContext entries
        /// set Context and leave Tasks null.
        /// </summary>
        public readonly AggregateTaskKind Kind;
        public readonly Task[] Tasks;
        public readonly ICorrelatedContext Context;



        public TaskInfo( AggregateTaskKind kind, Task[] tasks )
        {
            Kind = kind;
            this.Tasks = tasks;
        }

        public TaskInfo( ICorrelatedContext context )
        {
            Kind = AggregateTaskKind.CorrelatedContext;
            this.Context = context;
        }
    }

    public static class TaskEx
    {
        private static readonly Logger logger = Logger.GetLogger( "Trace", typeof(TaskEx) );

        public static Task WhenAll(params Task[] tasks)
        {
            Task task =  System.Threading.Tasks.Task.WhenAll( tasks );
            TaskTracker.RegisterWaitAll( task, tasks );
            return task;
        }

        public static Task<Task> WhenAny(params Task[] tasks)
        {
            var task = System.Threading.Tasks.Task.WhenAny( tasks );
            TaskTracker.RegisterWaitAny( task, tasks );
            return task;
        }

        public static void LoggedWait(this Task task)
        {
            Logger activity = logger.OpenActivity("Waiting for Task");

            try
            {
                // The dependency is set before blocking, so the wait activity names the task it is
                // waiting for.
                activity.Context.SetWaitDependency(task);
                // Task.Wait rethrows a task failure as AggregateException, which is recorded on
                // the activity and rethrown below.
                task.Wait();
                activity.SetSuccess();
            }
            catch(Exception exception)
            {
                activity.SetException(exception);
                throw;
            }
        }

        public static Task Run( Action action )
        {
            Logger activity = logger.OpenActivity("Task.Run({Delegate})", action.Method);

            try
            {
                // The cookie is created on the caller's activity before the task starts, so the
                // delegate's activity on the pool thread can be correlated back to it.
                var cookie = activity.Context.CreateCorrelationCookie();

                Task task = System.Threading.Tasks.Task.Run(() =>
                {
                    Logger logger2 = logger.OpenActivity("{Delegate}", action.Method);
                    try
                    {
                        logger2.Context.SetCorrelation( cookie );
                        action();
                        logger2.SetSuccess();
                    }
                    catch ( Exception exception2 )
                    {
                        logger2.SetException( exception2 );
                        throw;
                    }
                });

                // Registered after Task.Run returns, mapping the task to the caller's context so
                // GetTaskInfo can find it.
                TaskTracker.RegisterTaskCorrelation( task, cookie );

                activity.SetSuccess();
                
                return task;
            }
            catch ( Exception exception2 )
            {
                activity.SetException( exception2 );
                throw;
            }
        }
    }
}
