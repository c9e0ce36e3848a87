using System;
using System.Runtime.Serialization;

namespace PostSharp.Patterns.DynamicAdvising
{
    /// <summary>
    /// Contract to implement in order to receive a notification of deserialization.
    /// </summary>
    public interface IDeserializationCallback
    {
        /// <summary>
        /// Method invoked when the current object has been deserialized and is in a consistent state.
        /// </summary>
        /// <param name="caller">Object having triggered the deserialization callback.</param>
        void OnDeserialization(object caller);

    }
}
