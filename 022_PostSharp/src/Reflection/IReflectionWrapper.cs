/*
 * Exposes the underlying object behind a reflection wrapper.
 */
using System;

namespace PostSharp.Reflection
{
    [Obsolete]
    public interface IReflectionWrapper
    {
        object UnderlyingPostSharpObject { get; }
    }
}
