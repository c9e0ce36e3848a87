using System.Reflection;

namespace PostSharp.Platform
{
    /// <summary>
    /// Tells where an assembly was loaded from, for hosts that load assemblies from memory (whose
    /// <see cref="Assembly.Location"/> is empty).
    /// </summary>
    public interface IAssemblyLocationService : ISystemService
    {
        string GetAssemblyLocation( Assembly assembly );
    }
}
