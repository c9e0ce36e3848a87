/*
 * Resolves a service from the Visual Studio component model and asserts with
 * Microsoft.Assumes.Present that it was found before returning it.
 */
using Microsoft.VisualStudio.ComponentModelHost;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Utils
{
  public static class ComponentModelExtensions
  {
    public static T GetServiceSafely<T>( [Required] this IComponentModel componentModel )  
      where T: class
    {
      var service = componentModel.GetService<T>();
      Microsoft.Assumes.Present( service );
      return service;
    }
  }
}
