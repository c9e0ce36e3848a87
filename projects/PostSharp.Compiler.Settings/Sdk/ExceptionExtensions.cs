using System;
using System.Collections.Generic;
using System.Reflection;

namespace PostSharp.Sdk
{
    /// <summary>
    /// Gets the exceptions that an <see cref="AggregateException"/> or a <see cref="TargetInvocationException"/> wraps.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exceptions wrapped (at any depth) in <paramref name="exception"/>; <paramref name="exception"/> itself
        /// if it wraps none.
        /// </summary>
        public static IEnumerable<Exception> UnwrapException( this Exception exception )
        {
            switch ( exception )
            {
                case AggregateException aggregateException:
                    foreach ( Exception inner in aggregateException.InnerExceptions )
                    foreach ( Exception unwrapped in inner.UnwrapException() )
                        yield return unwrapped;

                    break;

                case TargetInvocationException targetInvocationException when targetInvocationException.InnerException != null:
                    foreach ( Exception unwrapped in targetInvocationException.InnerException.UnwrapException() )
                        yield return unwrapped;

                    break;

                default:
                    yield return exception;
                    break;
            }
        }
    }
}
