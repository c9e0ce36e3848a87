using System;

namespace PostSharp.Aspects
{
    /// <summary>
    /// This class has been renamed to <see cref="AdviceArgs"/> for consistency.
    /// </summary>
    [Obsolete("This class has been renamed AdviceArgs for consistency.", true)]
    public class AspectArgs
    {

    }
}
