using System;

namespace PostSharp.Reflection
{
    /// <summary>
    /// Keeps the weaver from replacing the reflection calls of the method carrying it by the values it computes at
    /// build time.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, AllowMultiple = false, Inherited = false )]
    public sealed class ReflectionBakingExcludeAttribute : Attribute
    {
    }
}
