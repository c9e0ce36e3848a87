/*
 * Fetches a service of type T from a Visual Studio component model container and turns a missing
 * service into an InvalidOperationException naming the type. Callers therefore get either a
 * non-null service or an exception.
 */
using System;
using System.Net.NetworkInformation;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Shell.Settings;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;


namespace PostSharp.VisualStudio.Utils
{
     public static class ComponentModelExtensions
     {
         public static T GetServiceChecked<T>(this IComponentModel componentModel) where T : class
         {
             T service = componentModel.GetService<T>();

             if (service == null)
             {
                 throw new InvalidOperationException(string.Format("Service {0} not available.", typeof (T).Name));
             }

             return service;
         }
     }
}
