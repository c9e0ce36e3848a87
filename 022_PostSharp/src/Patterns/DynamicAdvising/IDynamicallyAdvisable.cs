using System;

namespace PostSharp.Patterns.DynamicAdvising
{
    /// <summary>
    /// Exposes methods that allow objects to have advices dynamically added and removed.
    /// </summary>
    public interface IDynamicallyAdvisable : IQueryInterface
    {
        /// <summary>
        /// Advises the current object with a specific type of dynamic advice.
        /// </summary>
        /// <param name="type">Type of the dynamic advice to be added. This type must implement <see cref="IDynamicAdvice"/>.</param>
        /// <param name="createAdvice">Delegate that is to be called to build the dynamic advice.</param>
        /// <returns><c>true</c> if the advice was not already added to the current object and the <paramref name="createAdvice"/>
        /// delegate was called, <c>false</c> otherwise.</returns>
        /// <remarks>This method is thread-safe.</remarks>
        bool Advise( Type type, Func<IQueryInterface, IDynamicAdvice> createAdvice );

        /// <summary>
        /// Removes an existing dynamic advice from the current object.
        /// </summary>
        /// <param name="type">Type of the dynamic advice to be removed.</param>
        /// <returns><c>true</c> if an initialized advice of type <paramref name="type"/> was indeed removed,
        /// <c>false</c> otherwise, i.e. if this advice had not been applied to the current object.</returns>
        bool Unadvise( Type type );

        /// <summary>
        /// Gets an existing dynamic advice associated with the current object.
        /// </summary>
        /// <typeparam name="T">Type of the dynamic advice to be fetched.</typeparam>
        /// <returns>The advice of type <see cref="T"/>, or <c>null</c> if it was not applied to the current object.</returns>
        T QueryAdvice<T>() where T : class;
    }
}
