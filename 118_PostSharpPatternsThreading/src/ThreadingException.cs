/*
 * Abstract, serializable base for the threading exceptions, passing each constructor's arguments
 * straight to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace PostSharp.Patterns.Threading
{
    [Serializable]
    public abstract class ThreadingException : Exception
    {
        protected ThreadingException()
        {
        }
        protected ThreadingException(string message)
            : base(message)
        {
        }
        protected ThreadingException(string message, Exception inner)
            : base(message, inner)
        {
        }
        /// <summary>
        /// This constructor lets derived types be rebuilt from SerializationInfo when they are
        /// deserialized.
        /// </summary>
        protected ThreadingException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
