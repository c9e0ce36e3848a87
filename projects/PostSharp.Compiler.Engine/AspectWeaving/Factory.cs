namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Creates instances of <typeparamref name="T"/> (the weavers, analyzers and parsers that plug-ins bind).
    /// </summary>
    public interface IFactory<out T>
    {
        T Create();
    }
}
