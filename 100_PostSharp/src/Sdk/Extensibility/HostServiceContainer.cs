/*
 * Keeps one process-wide table of MarshalByRefObject services, keyed by the type they were
 * registered under. Initialize must run before Current is non-null. The private constructor
 * registers exactly two services: the current shared user license manager and a new mapped-file
 * image repository.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.Extensibility
{
  [Obfuscation( Exclude = true )]
  internal class HostServiceContainer : MarshalByRefObject
  {

    private HostServiceContainer()
    {
      this.AddService<SharedUserLicenseManager>( ((LocalUserLicenseManager)LocalLicenseManager.Instance).CurrentSharedManager );

      this.AddService<MappedFileImageRepository>( new MappedFileImageRepository() );
    }


    #region Container initialization

    [Obfuscation( Exclude = true )]
    internal static void Initialize()
    {
      Current = new HostServiceContainer();
    }

    #endregion
    #region Host container implementation

    private readonly Dictionary<Type, MarshalByRefObject> services = new Dictionary<Type, MarshalByRefObject>();

    [Obfuscation( Exclude = true )]
    private void AddService<T>( T service )
      where T : MarshalByRefObject
    {
      // Dictionary.Add throws on a duplicate key, so registering a second service under the same
      // type fails rather than replacing the first.
      this.services.Add( typeof( T ), service );
    }

    public static HostServiceContainer Current { [Obfuscation( Exclude = true )] get; private set; }

    internal object GetService( Type type )
    {
      MarshalByRefObject service;
      // A type that was never registered leaves service null, so callers get null rather than an
      // exception.
      this.services.TryGetValue( type, out service );
      return service;
    }

    #endregion
  }
}
