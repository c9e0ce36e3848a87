/*
 * Reads a value from a DTE Properties collection, turning a missing collection or a missing
 * property into a null result.
 */
using EnvDTE;

namespace PostSharp.VisualStudio.Utils
{
    internal static class PropertiesExtensions
    {
        public static object GetItem( this Properties properties, object index )
        {
            // A null index is rejected with an exception, while a null collection just returns
            // null.
            if ( index == null )
            {
                throw new System.ArgumentNullException( "index" );
            }

            if ( properties == null )
            {
                return null;
            }

            Property property = properties.Item( index );
            if ( property == null )
            {
                return null;
            }

            return property.Value;
        }
    }
}
