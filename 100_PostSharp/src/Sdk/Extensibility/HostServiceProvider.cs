/*
 * Gives typed access to the services held by a HostServiceContainer, wrapping both the container
 * and each returned service in a RemotingAccessor. Initialize sets Current. GetService<T> asks the
 * container by typeof(T). Dispose releases the container accessor.
 */
using System;
using System.Reflection;

namespace PostSharp.Sdk.Extensibility
{
  [Obfuscation( Exclude = true )]
  internal class HostServiceProvider : MarshalByRefObject, IDisposable
  {
    private readonly RemotingAccessor<HostServiceContainer> container;

    private HostServiceProvider( HostServiceContainer container )
    {
      this.container = new RemotingAccessor<HostServiceContainer>( container, externalOwnership: false );
    }

    #region Initialization

    [Obfuscation( Exclude = true )]
    internal static void Initialize( HostServiceContainer container )
    {
      Current = new HostServiceProvider( container );
    }

    #endregion
    #region Provider API

    public static HostServiceProvider Current { [Obfuscation( Exclude = true )] get; private set; }

    [Obfuscation( Exclude = true )]
    internal RemotingAccessor<T> GetService<T>()
      where T : MarshalByRefObject
    {
      // The lookup key is exactly typeof(T), so T must be the same type the service was registered
      // under; a base type or interface will not match. An absent service yields null instead of
      // an accessor.
      T service = (T)this.container.Value.GetService( typeof( T ) );
      if ( service == null )
        return null;

      return new RemotingAccessor<T>( service, externalOwnership: false );
    }

    #endregion

    #region Disposal

    public void Dispose()
    {
      this.container.Dispose();
    }


    #endregion
  }
}
