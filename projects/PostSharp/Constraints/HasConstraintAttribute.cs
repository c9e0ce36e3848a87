using System;

namespace PostSharp.Constraints.Internals
{
    /// <summary>
    /// Put on an element that carries constraints, so that the weaver checks them in the assemblies that use it.
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = false, Inherited = false )]
    public sealed class HasConstraintAttribute : Attribute
    {
    }
}
