/*
 * Converts values to bytes and back for storage in Redis.
 */
namespace PostSharp.Patterns.Caching.Backends.Redis
{
    public interface ISerializer
    {
        byte[] Serialize<T>(T value);
        T Deserialize<T>(byte[] value);
    }
}
