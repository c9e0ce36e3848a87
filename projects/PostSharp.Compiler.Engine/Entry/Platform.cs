using System.Reflection;

namespace PostSharp.Platform
{
    /// <summary>
    /// Tells where an assembly's file is, for hosts that load assemblies from elsewhere than their file
    /// (<see cref="Assembly.Location"/> is used when no such service is registered).
    /// </summary>
    public interface IAssemblyLocationService : ISystemService
    {
        string GetAssemblyLocation( Assembly assembly );
    }
}
