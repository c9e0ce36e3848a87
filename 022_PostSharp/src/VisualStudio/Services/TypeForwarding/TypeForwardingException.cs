/*
 * Declares a serializable, immutable exception for type-forwarding failures; its only constructor
 * is the protected one that rebuilds an instance from serialized data.
 */
using System;
using System.Runtime.Serialization;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Serialization;

namespace PostSharp.VisualStudio.Services.TypeForwarding
{
    [Serializable]
    [Immutable]
    public class TypeForwardingException : ApplicationException
    {
        protected TypeForwardingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
