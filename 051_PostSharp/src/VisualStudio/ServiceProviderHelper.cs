/*
 * Extension methods that look up a service by type in an IServiceProvider and throw
 * ServiceNotFoundException when the provider returns null, so callers never receive a missing
 * service.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio
{
  public static class ServiceProviderHelper
  {
    public static void GetService<T>( this IServiceProvider site, out T service )
      where T : class
    {
      service = (T) site.GetServiceChecked( typeof(T) );
    }

    public static object GetServiceChecked( this IServiceProvider site, Type serviceType )
    {
      object service = site.GetService( serviceType );
      if ( service == null )
        throw new ServiceNotFoundException(serviceType);
      else
        return service;
    }
  }
}
