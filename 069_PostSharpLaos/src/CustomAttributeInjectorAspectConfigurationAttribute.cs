using System;

namespace PostSharp.Laos
{
    /// <summary>
    /// A custom aspect configuration that is no longer used.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This configuration attribute is suppossed to be used with Laos-aware custom attributes
    /// that imply <see cref="PostSharp.Extensibility.CustomAttributeRole.Reference"/> semantics.
    /// </para>
    /// </remarks>
    [AttributeUsage( AttributeTargets.Class )]
    [Obsolete("This custom attribute is useless and can be safely removed.")]
    public class CustomAttributeInjectorAspectConfigurationAttribute : LaosAspectConfigurationAttribute
    {
    }
}
