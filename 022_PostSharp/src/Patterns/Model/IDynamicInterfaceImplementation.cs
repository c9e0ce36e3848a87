/*
 * Exposes the principal object behind a dynamically implemented interface.
 */
namespace PostSharp.Patterns.Model
{
    public interface IDynamicInterfaceImplementation
    {
        object PrincipalObject { get; }
    }
}
