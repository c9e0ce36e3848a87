using System;

namespace PostSharp.Aspects
{
    /// <summary>
    /// What the weaver tells an aspect about its application when it initializes the aspect at build time.
    /// </summary>
    [Serializable]
    public class AspectInfo
    {
    }
}
