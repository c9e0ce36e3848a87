namespace PostSharp.Aspects
{
    /// <summary>
    /// Implemented by every aspect.
    /// </summary>
    public interface IAspect
    {
    }
}
