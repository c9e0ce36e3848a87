/*
 * Signals that a requested platform service was not found. It offers the standard constructors
 * plus one that builds the message from the missing type's full name.
 */
using System;

namespace PostSharp.Platform
{
    public class SystemServiceNotFoundException : Exception
    {
        public SystemServiceNotFoundException(Type missingServiceType) : base($"Service of type '{missingServiceType.FullName}' not found.")
        {
        }

        public SystemServiceNotFoundException()
        {
        }

        public SystemServiceNotFoundException(string message)
            : base(message)
        {
        }

        public SystemServiceNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

}
