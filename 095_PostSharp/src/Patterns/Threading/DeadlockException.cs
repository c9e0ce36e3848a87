using System;
using System.Runtime.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Exception that is thrown when a deadlock is detected.
    /// This exception should be caught by the thread or task
    /// that invoked the deadlocked method. Other threads
    /// and tasks are globally impacted by this exception,
    /// so they can't do any reasonable recovery and this
    /// should result in services or maybe the entire process
    /// to be reset.
    /// </summary>
    [Serializable]
    public sealed class DeadlockException : ThreadingException
    {
        /// <summary>
        /// Stays null when a message-only constructor is used, so DeadlockInfo may be null.
        /// </summary>
        private readonly DeadlockInfo deadlockInfo;

        /// <summary>
        /// Gets a <see cref="DeadlockInfo"/> describing the deadlock.
        /// </summary>
        public DeadlockInfo DeadlockInfo
        {
            get { return this.deadlockInfo; }
        }

        /// <summary>
        /// Initializes a new <see cref="DeadlockException"/>.
        /// </summary>
        public DeadlockException()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="DeadlockException"/>.
        /// </summary>
        /// <param name="message">A descriptive message.</param>
        public DeadlockException( string message )
          : base( message )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="DeadlockException"/>.
        /// </summary>
        /// <param name="message">A descriptive message.</param>
        /// <param name="innerException">The exception that caused this exception.</param>
        public DeadlockException( string message, Exception innerException )
          : base( message, innerException )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="DeadlockException"/>.
        /// </summary>
        /// <param name="deadlockInfo"><see cref="DeadlockInfo"/> describing the deadlock.</param>
        public DeadlockException( DeadlockInfo deadlockInfo )
          : base( deadlockInfo.Description )
        {
            // The message comes from deadlockInfo.Description in the base call, so a null
            // deadlockInfo throws NullReferenceException before this line runs.
            this.deadlockInfo = deadlockInfo;
        }

        /// <summary>
        /// Called on serialization.
        /// </summary>
        public override void GetObjectData( SerializationInfo info, StreamingContext context )
        {
            // The key must match the one read in the deserialization constructor below.
            info.AddValue( "DeadlockInfo", this.deadlockInfo, typeof( DeadlockInfo ) );

            base.GetObjectData( info, context );
        }

        /// <summary>
        /// Called by the formatter to rebuild the exception. Private is enough because the class is
        /// sealed.
        /// </summary>
        private DeadlockException( SerializationInfo info, StreamingContext context )
          : base( info, context )
        {
            // Throws SerializationException if the serialized data holds no DeadlockInfo entry.
            this.deadlockInfo = (DeadlockInfo) info.GetValue( "DeadlockInfo", typeof( DeadlockInfo ) );
        }
    }
}
