using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Collections.Advices;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Interface encapsulating multiple aggregatable advices.
    /// Aspects which depend on aggregatable advices will normally depend on this interface,
    /// and can then network the advices to which they are interested in.
    /// Make sure that your implementation of this interface is compatible with the parameterless
    /// constructor of <see cref="AdviceEnumerator{TAdvice}"/> and with <see cref="Advice.Wrap{TWrapper}(TWrapper)"/>,
    /// that is the constructor taking a next pointer as parameter.
    /// </summary>
    /// <typeparam name="T">Expected advice interface type (the advice interfaces which depend on this interface).</typeparam>
    /// <remarks>
    /// The implementation of <see cref="OnParentChanged"/> must aggregate the information about parent changed.
    /// The implementation of <see cref="OnChildAttached"/> and <see cref="OnChildDetached"/> must aggregate the information about the parent attribution passed as argument
    /// and also manage the children collections of the aggregatable (or ancestor) to which the aggregatable is attached (see <see cref="DynamicAspectImplementor"/> and the
    /// correspoding documentation for information about how to do this).
    /// </remarks>
    interface IAggregatableDependentAdvice<T> : IDynamicAdvice, IDynamicInterfaceImplementation
    {
        /// <summary>
        /// Event-like method raised when a child object is attached to the parent object.
        /// </summary>
        /// <param name="child">The specified child.</param>
        /// <param name="nextAdvices">Enumerator of the full advice chain.</param>
        void OnChildAttached(T child, AdviceEnumerator<IAggregatableDependentAdvice<T>> nextAdvices);

        /// <summary>
        /// Event-like method raised when a child object is detached from the parent object.
        /// </summary>
        /// <param name="child">The specified child.</param>
        /// <param name="nextAdvices">Enumerator of the full advice chain.</param>
        void OnChildDetached(T child, AdviceEnumerator<IAggregatableDependentAdvice<T>> nextAdvices);

        /// <summary>
        /// Event-like method raised when the parent of the current object has been changed.
        /// </summary>
        /// <param name="nextAdvices">Enumerator of the full advice chain.</param>
        void OnParentChanged(AdviceEnumerator<IAggregatableDependentAdvice<T>> nextAdvices);
    }
}
