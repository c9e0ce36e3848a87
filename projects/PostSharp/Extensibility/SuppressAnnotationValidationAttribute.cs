using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Skips the build-time validation of the annotations applied to the element that carries this attribute.
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = false, Inherited = false )]
    public sealed class SuppressAnnotationValidationAttribute : Attribute
    {
    }
}
