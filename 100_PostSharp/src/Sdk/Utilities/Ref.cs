using System;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// General purpose mutable reference container.
    /// </summary>
    /// <typeparam name="T">Type.</typeparam>
    internal class Ref<T>
    {
        /// <summary>
        /// Value.
        /// </summary>
        public T Value;

        /// <summary>
        /// Initializes a new instance of the <see cref="Ref{T}"/> class.
        /// </summary>
        /// <param name="value">Initial value.</param>
        public Ref(T value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Ref{T}"/> class.
        /// </summary>
        public Ref()
        {
        }
    }
}
