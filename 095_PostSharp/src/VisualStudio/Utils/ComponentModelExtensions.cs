/*
 * Extension for an IComponentModel that fetches a service of type T and throws
 * InvalidOperationException, naming the type, when the container returns null, so callers never
 * receive null.
 */
using System;
using Microsoft.VisualStudio.ComponentModelHost;

namespace PostSharp.VisualStudio.Utils
{
    public static class ComponentModelExtensions
    {
        public static T GetServiceChecked<T>( this IComponentModel componentModel ) where T : class
        {
            T service = componentModel.GetService<T>();
            if ( service == null )
            {
                throw new InvalidOperationException( string.Format( "Service {0} not available.", typeof( T ).Name ) );
            }

            return service;
        }
    }
}
