using PostSharp.Extensibility;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Service of the weaver's project that puts the serializers of the types being woven (which have no
    /// serializer yet) in front of the formatter's provider chain.
    /// </summary>
    public interface IBuildTimeSerializerLocatorFactory : IService
    {
        ISerializerFactoryProvider Create( ISerializerFactoryProvider next );
    }

    /// <summary>
    /// Creates, for the weaver's serializers, the instances of the types they deserialize (passed along the
    /// provider chain).
    /// </summary>
    public class ActivatorProvider
    {
    }
}
