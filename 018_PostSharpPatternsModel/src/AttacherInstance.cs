/*
 * Pairs an IAttacher with the state object handed to it, and the default value serves as the null
 * instance.
 */
using JetBrains.Annotations;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Bundle of an <see cref="IAttacher"/> instance and its state.
    /// </summary>
    internal struct AttacherInstance
    {
        public static AttacherInstance Null => default(AttacherInstance);

        public AttacherInstance(object state, [NotNull] IAttacher interfaceImplementation)
        {
            this.State = state;
            this.InterfaceImplementation = interfaceImplementation;
        }

        /// <summary>
        /// Only State is tested, so an instance with a null state counts as null even when an
        /// attacher is set.
        /// </summary>
        public bool IsNull => this.State == null;

        public readonly object State;

        [NotNull]
        public readonly IAttacher
            InterfaceImplementation;
    }
}
