using System;

namespace PostSharp.Laos
{
    /// <summary>
    /// Applies an aspect declared in a given class in a given assembly.
    /// </summary>
    [Obsolete( "Replaced by PostSharp.Aspects.ExternalAspect." )]
    public abstract class ExternalAspect : PostSharp.Aspects.ExternalAspect
    {
    }

}
