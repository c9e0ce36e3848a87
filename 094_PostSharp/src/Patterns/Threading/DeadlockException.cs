/*
 * Defines a serializable exception that carries a DeadlockInfo describing the threads involved and
 * uses that info's description as its message. Custom serialization writes the info under the key
 * "DeadlockInfo" in GetObjectData and reads it back in the private serialization constructor, so
 * both places must keep the same key and type. The message-only constructors leave the info null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Security.Permissions;
using PostSharp.Patterns.Threading;

// ReSharper disable once CheckNamespace

namespace PostSharp.Patterns.Threading
{
    [Serializable]
    public sealed class DeadlockException : ThreadingException
    {
        private readonly DeadlockInfo deadlockInfo;

        public DeadlockInfo DeadlockInfo { get { return this.deadlockInfo; } }

        public DeadlockException()
        {
        }

        public DeadlockException(string message)
            : base(message)
        {
        }

        public DeadlockException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The base call reads deadlockInfo.Description before the body runs, so passing null fails
        /// with a NullReferenceException rather than creating an exception without info.
        /// </summary>
        public DeadlockException(DeadlockInfo deadlockInfo)
            : base(deadlockInfo.Description)
        {
            this.deadlockInfo = deadlockInfo;
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("DeadlockInfo", this.deadlockInfo, typeof(DeadlockInfo));
            base.GetObjectData(info, context);
        }

        private DeadlockException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.deadlockInfo = (DeadlockInfo)info.GetValue("DeadlockInfo", typeof(DeadlockInfo));
        }
    }
}
