/*
 * Implements IAssemblyLocationService without storing anything: lookups always return null, and
 * setting a location throws NotSupportedException.
 */
using System;
using System.Reflection;
using PostSharp.Platform;

namespace PostSharp.Settings.PostSharpIL.Services
{
    internal class NullAssemblyLocationService : IAssemblyLocationService
    {
        public string GetAssemblyLocation( Assembly assembly )
        {
            return null;
        }

        public void SetAssemblyLocation( Guid guid, string location )
        {
            throw new NotSupportedException();
        }
    }
}
