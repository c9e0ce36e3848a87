using System;
using System.Reflection;
using PostSharp.Platform;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Finds the file of an assembly to load into the running CLR: an assembly of the same name already loaded from a known
    /// file, then the files this locator and the domain's locator know or find in their directories. A file found is read
    /// into an <see cref="IAssemblyIdentity"/> and must have the requested version or a higher one and the requested public
    /// key token; the location service is told its file.
    /// </summary>
    internal class RuntimeAssemblyLocator : AssemblyLocator
    {
        internal RuntimeAssemblyLocator( Domain domain ) : base( domain )
        {
        }

        /// <summary>
        /// Gets the identity (name and file) of the assembly that <paramref name="assemblyName"/> binds to, or <c>null</c>
        /// (the reason is in <see cref="AssemblyLoadHelper.LastExceptionReason"/>).
        /// </summary>
        public IAssemblyIdentity FindAssembly( IAssemblyName assemblyName )
        {
            using ( AssemblyLoadHelper.Activity( "RuntimeAssemblyLocator.FindAssembly( \"{0}\" ).", assemblyName.GetFullName() ) )
            {
                IAssemblyIdentity identity = this.ProbeCurrentAppDomain( assemblyName );

                if ( identity == null )
                {
                    if ( this.FindAssembly( assemblyName, out string path ) || this.Domain.AssemblyLocator.FindAssembly( assemblyName, out path ) )
                    {
                        AssemblyLoadHelper.WriteLine( "Probing file '{0}'.", path );
                        identity = this.Match( assemblyName, AssemblyIdentityReader.GetAssemblyBindingIdentity( path, BindingContext.RunTime ) );
                    }
                    else
                    {
                        AssemblyLoadHelper.WriteLine( "No file found." );
                        AssemblyLoadHelper.LastExceptionReason = AssemblyMatchResult.FileNotFound;
                    }
                }

                if ( identity != null )
                {
                    SystemServiceLocator.GetService<IAssemblyLocationService>( false )?.SetAssemblyLocation( identity.Guid, identity.Path );
                }

                return identity;
            }
        }

        private IAssemblyIdentity ProbeCurrentAppDomain( IAssemblyName assemblyName )
        {
            IAssemblyLocationService locationService = SystemServiceLocator.GetService<IAssemblyLocationService>( false );

            foreach ( Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
            {
                if ( assembly.IsDynamic || !string.Equals( assembly.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase ) )
                    continue;

                string location = locationService?.GetAssemblyLocation( assembly );
                if ( string.IsNullOrEmpty( location ) )
                    location = assembly.Location;

                if ( assembly.GlobalAssemblyCache || string.IsNullOrEmpty( location ) )
                    continue;

                AssemblyLoadHelper.WriteLine( "Probing file '{0}' because it is loaded in the AppDomain.", location );
                IAssemblyIdentity identity = this.Match( assemblyName, AssemblyIdentityReader.GetAssemblyBindingIdentity( location, BindingContext.RunTime ) );
                if ( identity != null )
                    return identity;
            }

            return null;
        }

        private IAssemblyIdentity Match( IAssemblyName requested, IAssemblyIdentity candidate )
        {
            AssemblyMatchResult result;

            if ( candidate == null )
                result = AssemblyMatchResult.CannotLoadModule;
            else if ( !string.Equals( candidate.Name, requested.Name, StringComparison.OrdinalIgnoreCase ) )
                result = AssemblyMatchResult.NameMismatch;
            else if ( requested.Version != null && candidate.Version < requested.Version )
                result = AssemblyMatchResult.VersionMismatch;
            else if ( requested.GetPublicKeyToken() is { Length: > 0 } token && !CompareExtensions.CompareBytes( token, candidate.GetPublicKeyToken() ) )
                result = AssemblyMatchResult.PublicKeyMismatch;
            else
                return candidate;

            AssemblyLoadHelper.WriteLine( "Assembly '{0}' does not match the reference [{1}].", candidate?.Path, result );
            AssemblyLoadHelper.LastExceptionReason = result;
            return null;
        }
    }
}
