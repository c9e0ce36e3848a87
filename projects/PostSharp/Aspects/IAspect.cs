using PostSharp.Extensibility;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Implemented by every aspect. An assembly that uses an aspect is processed by the aspect weaver.
    /// </summary>
    [RequirePostSharp( null, "AspectWeaver" )]
    public interface IAspect
    {
    }
}
