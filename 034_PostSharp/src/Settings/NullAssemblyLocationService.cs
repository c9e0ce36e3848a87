/*
 * Stands in as an assembly location service that stores nothing: every lookup returns null, and
 * setting a location always throws NotSupportedException.
 */
using PostSharp.Platform;
using System;
using System.Reflection;

namespace PostSharp.Settings
{
    class NullAssemblyLocationService : IAssemblyLocationService
    {
        public string GetAssemblyLocation(Assembly assembly)
        {
            return null;
        }

        public void SetAssemblyLocation(Guid guid, string location)
        {
            throw new NotSupportedException();
        }
    }
}
