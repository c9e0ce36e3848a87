/*
 * Exposes an object Value through a single read-only property.
 */
namespace PostSharp.Patterns.Diagnostics
{
    public interface ILateValued
    {
        object Value { get; }
    }
}
