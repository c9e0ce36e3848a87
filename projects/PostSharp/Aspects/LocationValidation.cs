using System;
using PostSharp.Aspects.Internals;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect that validates the values of the field, property or parameter to which it is applied; the weaver calls
    /// the <c>ValidateValue</c> method of <see cref="ILocationValidationAspect{T}"/> that matches the type of the
    /// location.
    /// </summary>
    public interface ILocationValidationAspect : IAspect
    {
    }

    /// <summary>
    /// <see cref="ILocationValidationAspect"/> for locations of type <typeparamref name="T"/>.
    /// </summary>
    public interface ILocationValidationAspect<T> : ILocationValidationAspect
    {
        /// <summary>
        /// Validates a value; returns the exception to throw, or <c>null</c> when the value is valid.
        /// </summary>
        Exception ValidateValue( T value, string locationName, LocationKind locationKind, LocationValidationContext context );
    }

    /// <summary>
    /// Aspect told when a field or property of a new object has got its initial value.
    /// </summary>
    public interface IOnInstanceLocationInitializedAspect : ILocationLevelAspect
    {
        void OnInstanceLocationInitialized( OnInstanceLocationInitializedArgs args );
    }
}
