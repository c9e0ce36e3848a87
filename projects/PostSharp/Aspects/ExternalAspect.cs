using System;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect whose implementation stands in another type, named by its configuration.
    /// </summary>
    [Serializable]
    [Obsolete( "Build-time semantics are now supported on every platform: write the aspect itself." )]
    public abstract class ExternalAspect : Aspect
    {
    }
}
