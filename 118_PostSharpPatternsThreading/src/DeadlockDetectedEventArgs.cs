using System;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Event argument of the <c>Exclusive.Deadlock</c> event.
    /// </summary>
    [Serializable]
    public sealed class DeadlockDetectedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the <see cref="DeadlockInfo"/>.
        /// </summary>
        public DeadlockInfo DeadlockInfo { get; private set; }

        /// <summary>
        /// Gets or sets the value indicating that PostSharp threading will not try to resolve the deadlock.
        /// </summary>
        public bool Handled { get; set; }

        internal DeadlockDetectedEventArgs( DeadlockInfo deadlockInfo )
        {
            this.DeadlockInfo = deadlockInfo;
        }
    }
}
