/*
 * Method-only marker attribute deriving from Advice, with no members of its own.
 */
using System;

namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// At most one per method; overriding methods don't inherit it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class OnInstanceInitializedAdvice : Advice
    {
    }
}
