using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// The tasks of a <see cref="Project"/>, by task type name; tells when a task is added.
    /// </summary>
    public sealed class TaskCollection : IEnumerable<Task>
    {
        private readonly List<Task> tasks;

        internal TaskCollection( List<Task> tasks )
        {
            this.tasks = tasks;
        }

        /// <summary>
        /// Gets the task of a task type, or <c>null</c> when the project has none.
        /// </summary>
        public Task this[string taskTypeName]
            => this.tasks.FirstOrDefault( t => string.Equals( t.TaskTypeName, taskTypeName, StringComparison.OrdinalIgnoreCase ) );

        public int Count => this.tasks.Count;

        /// <summary>
        /// Raised when a task is added to the project.
        /// </summary>
        public event EventHandler<TaskEventArgs> TaskAdded;

        internal void OnTaskAdded( Task task )
        {
            this.TaskAdded?.Invoke( this, new TaskEventArgs( task ) );
        }

        /// <summary>
        /// Gets the first task that implements <typeparamref name="T"/>; <c>null</c> (or an exception when
        /// <paramref name="throwIfMissing"/>) when there is none.
        /// </summary>
        public T GetService<T>( bool throwIfMissing ) where T : class
        {
            T service = this.tasks.OfType<T>().FirstOrDefault();

            if ( service == null && throwIfMissing )
                throw new InvalidOperationException( "The project has no task implementing " + typeof(T).FullName + "." );

            return service;
        }

        public IEnumerator<Task> GetEnumerator() => this.tasks.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
