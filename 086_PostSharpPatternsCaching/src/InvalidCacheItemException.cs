/*
 * Exception type for failures tied to an invalid cache item; it derives from CachingException and
 * passes each constructor's arguments, including serialization data, to the matching base
 * constructor.
 */
using PostSharp.Patterns.Contracts;
using System;
using System.Runtime.Serialization;

namespace PostSharp.Patterns.Caching;

[Serializable]
public class InvalidCacheItemException : CachingException
{
    public InvalidCacheItemException()
    {
    }

    public InvalidCacheItemException([Required] string message)
      : base(message)
    {
    }

    public InvalidCacheItemException([Required] string message, Exception inner)
      : base(message, inner)
    {
    }

    protected InvalidCacheItemException(SerializationInfo info, StreamingContext context)
      : base(info, context)
    {
    }
}
