using System;
using PostSharp.Patterns.Model;

namespace PostSharp.Patterns.DynamicAdvising
{
    /// <summary>
    /// Represents an instance of an advice, a chain of callbacks applicable to a specific advisable object.
    /// </summary>
    public interface IDynamicAdvice : IDynamicInterfaceImplementation
    {
        /// <summary>
        /// Ensures that the current object exposes a given interface, otherwise throws an <see cref="InvalidCastException"/>.
        /// </summary>
        /// <typeparam name="T">Type of the interface to be exposed by the current object.</typeparam>
        /// <returns>The current object cast to <see cref="T"/>. Never <c>null</c>.</returns>
        /// <exception cref="InvalidCastException">When the current object does not expose the interface <see cref="T"/>.</exception>
        T QueryInterface<T>() where T : class;

        /// <summary>
        /// Gets the advice order. See class <see cref="DynamicAdviceOrder"/> for well-known advice orders.
        /// </summary>
        int Order { get; }

        /// <summary>
        /// Called when the object the current advice is applied to becomes unreachable and is a likely candidate
        /// for garbage collection.
        /// </summary>
        void Dispose();

        Type Identity { get; }

        void Initialize( IQueryInterface parent, AdviceEnumerator<IDynamicAdvice> nextAdvice );
    }
}
