using PostSharp.Constraints;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Calls the original body of an intercepted method.
    /// </summary>
    [InternalImplement]
    public interface IMethodBinding
    {
        /// <summary>
        /// Calls the method on <paramref name="instance"/> (changed in place for value types) and returns its return
        /// value, or <c>null</c> for <c>void</c> methods.
        /// </summary>
        object Invoke( ref object instance, Arguments arguments );
    }
}
