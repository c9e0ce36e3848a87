/*
 * Asks the unmanaged host for an assembly file's binding identity in the current application
 * domain, retrying once with a new buffer if the first call fails.
 */
using System;
using System.Text;
using PostSharp.Sdk;

namespace PostSharp.Hosting
{
  static class PostSharpUnmanagedHostExtensions
  {
    public static string GetAssemblyBindingIdentity( this IPostSharpUnmanagedHost host, string assemblyFile )
    {
      int bufferLength = 256;
      StringBuilder buffer = new StringBuilder( bufferLength );

      
      if ( !host.GetAssemblyBindingIdentity( AppDomain.CurrentDomain.Id, assemblyFile, buffer, ref bufferLength ) )
      {
        // The new buffer uses whatever length the failed call left in bufferLength through the ref
        // argument, and a second failure throws.
        buffer = new StringBuilder( bufferLength );
        if ( !host.GetAssemblyBindingIdentity( AppDomain.CurrentDomain.Id, assemblyFile, buffer, ref bufferLength ) )
          throw new AssertionFailedException();
      }

      return buffer.ToString();
    }
  }
}
