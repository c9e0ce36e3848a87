using System;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Represents an invocable, mainly used with the method <c>OnMethodInvocationAttribute.Advise&lt;TResult&gt;</c>.
    /// </summary>
    /// <typeparam name="TResult">Type of the method return value.</typeparam>
    public interface IInvocable<TResult>
    {
        /// <summary>
        /// Invokes the method represented by the current object.
        /// </summary>
        /// <returns>Value of the method return value.</returns>
        TResult Invoke();
    }
}
