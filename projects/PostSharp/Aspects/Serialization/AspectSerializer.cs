namespace PostSharp.Aspects.Serialization
{
    /// <summary>
    /// Base class of the ways the weaver stores aspects in the woven assembly (see
    /// <c>AspectConfiguration.SerializerType</c>).
    /// </summary>
    public abstract class AspectSerializer
    {
    }

    /// <summary>
    /// Stores aspects as code: woven code builds each aspect by calling its constructor and setting its properties,
    /// with the values of the custom attribute, instead of deserializing it.
    /// </summary>
    public sealed class MsilAspectSerializer : AspectSerializer
    {
    }
}
