/*
 * Abstract base class that gives each instance a dispatcher, either the one passed to the
 * constructor or a new ActorDispatcher when that is null. The dispatcher is exposed both publicly
 * and through IDispatcherObject, and both return the same field. Equals, GetHashCode and ToString
 * only forward to the base implementation and carry the inherited-attribute marker.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Permissions;
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading.Backends.Default;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Provides a default implementation of the <see cref="IActor"/> interface.
    /// </summary>
    [Obsolete( "Use the [Actor] custom attribute.")]
    [Actor(RuntimeVerificationEnabled = false)]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    [PostSharp.Extensibility.HasInheritedAttribute]
    public abstract class Actor : IDispatcherObject
    {
        [Reference] private readonly IDispatcher dispatcher;

        protected Actor( IDispatcher dispatcher )
        {
            // A null argument gives each such instance its own new ActorDispatcher, so actors
            // built this way never share one queue.
            this.dispatcher = dispatcher ?? new ActorDispatcher();
        }

       
        IDispatcher IDispatcherObject.Dispatcher => this.dispatcher;

        /// <summary>
        /// Gets the <see cref="ActorDispatcher"/> that enqueues tasks in the <see cref="Actor"/>'s queue.
        /// </summary>
        public IDispatcher Dispatcher => this.dispatcher;

        /// <summary>
        /// The base here is object, so equality stays reference equality.
        /// </summary>
        [PostSharp.Extensibility.HasInheritedAttribute]
        public override bool Equals( object obj )
        {
            return base.Equals( obj );
        }

        [PostSharp.Extensibility.HasInheritedAttribute]
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        [PostSharp.Extensibility.HasInheritedAttribute]
        public override string ToString()
        {
            return base.ToString();
        }
    }
}
