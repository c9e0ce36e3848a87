/*
 * Abstracts the creation of a string identifier behind a single method.
 */
namespace NuGet.Protocol.Plugins
{
    public interface IIdGenerator
    {
        string GenerateUniqueId();
    }
}
