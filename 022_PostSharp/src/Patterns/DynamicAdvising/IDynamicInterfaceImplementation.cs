/*
 * Exposes the object to which a dynamic interface implementation applies.
 */
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.DynamicAdvising
{
    public interface IDynamicInterfaceImplementation
    {
        object AdvisedObject { get; }
    }
}
