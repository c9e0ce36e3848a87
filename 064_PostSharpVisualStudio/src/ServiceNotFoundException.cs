/*
 * Exception for a service provider that returns no instance for a requested type; the Type
 * constructor builds a message such as "Cannot find service N.IFoo.", and the protected
 * constructor supports serialization.
 */
using System;
using System.Runtime.Serialization;
using PostSharp.VisualStudio.Services;

namespace PostSharp.VisualStudio
{
    [Serializable]
    public class ServiceNotFoundException : Exception
    {
        public ServiceNotFoundException(Type serviceType)
            : this(string.Format( "Cannot find service {0}.", serviceType ) )
        {
        }

        public ServiceNotFoundException()
        {
        }

        public ServiceNotFoundException(string message) : base(message)
        {
        }

        public ServiceNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }

        protected ServiceNotFoundException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
