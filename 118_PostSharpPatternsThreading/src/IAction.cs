using System;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// An action to be scheduled by an <see cref="IActor"/>.
    /// </summary>
    [Obsolete( "Use a delegate.", true )]
    public interface IAction
    {
        /// <summary>
        /// Performs the action.
        /// </summary>
        [Obsolete( "Use a delegate.", true )]
        void Invoke();
    }
}
