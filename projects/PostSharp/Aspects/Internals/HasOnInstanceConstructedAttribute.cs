using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver on a type whose constructors call the <c>OnInstanceConstructed</c> method.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false, Inherited = false )]
    public sealed class HasOnInstanceConstructedAttribute : Attribute
    {
    }
}
