using System;

namespace PostSharp.Patterns.Threading
{
	/// <summary>
	/// Provides data for the <see cref="LockingServices.DeadlockDetected"/> event.
	/// </summary>
    [Serializable]
    public sealed class DeadlockDetectedEventArgs : EventArgs
    {
        private DeadlockInfo deadlockInfo;

		/// <summary>
		/// Gets the description of the deadlock.
		/// </summary>
        public DeadlockInfo DeadlockInfo { get {return this.deadlockInfo;} private set { this.deadlockInfo = value; } }

		/// <summary>
		/// Gets or sets a value indicating whether the current event has been handled and should not be processed by other handlers.
		/// </summary>
		public bool Handled { get; set; }

        internal DeadlockDetectedEventArgs(DeadlockInfo deadlockInfo)
        {
            this.DeadlockInfo = deadlockInfo;
        }
    }
}
