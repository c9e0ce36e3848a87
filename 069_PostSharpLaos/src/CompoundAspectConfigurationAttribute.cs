using System;

namespace PostSharp.Laos
{
    /// <summary>
    /// Custom attribute that is used to perform configuration common for all kind of
    /// aspects.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    [Obsolete]
    public class CompoundAspectConfigurationAttribute : LaosAspectConfigurationAttribute
    {
    }
}
