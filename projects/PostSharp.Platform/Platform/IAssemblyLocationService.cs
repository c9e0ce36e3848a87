using System;
using System.Reflection;

namespace PostSharp.Platform
{
    /// <summary>
    /// Tells where an assembly was loaded from when <see cref="Assembly.Location"/> can't (a host that loads
    /// assemblies from bytes); ApplicationInfo asks it first. Declared in no part: written
    /// from its callers (ApplicationInfo) and implementers (the settings programs' NullAssemblyLocationService).
    /// </summary>
    public interface IAssemblyLocationService : ISystemService
    {
        /// <summary>The file <paramref name="assembly"/> was loaded from, or <c>null</c> if this service doesn't know.</summary>
        string GetAssemblyLocation( Assembly assembly );

        void SetAssemblyLocation( Guid guid, string location );
    }
}
