using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;

namespace PostSharp.VisualStudio.Utils
{
    static class HierarchyExtensions
    {
        /// <summary>
        /// Retrieves a property from a <see cref="IVsHierarchy"/> object. Does not throw.
        /// </summary>
        /// <param name="hierarchy">The <see cref="IVsHierarchy"/> object.</param>
        /// <param name="propertyId">The property identifier.</param>
        /// <returns>The value of the property or <c>null</c> in case of failure.</returns>
        public static object GetPropertySafe( this IVsHierarchy hierarchy, __VSHPROPID propertyId )
        {
            return GetPropertySafe( hierarchy, VSConstants.VSITEMID_ROOT, propertyId );
        }

        /// <summary>
        /// Retrieves a property from a <see cref="IVsHierarchy"/> object. Does not throw.
        /// </summary>
        /// <typeparam name="T">The CLR type of the property value.</typeparam>
        /// <param name="hierarchy">The <see cref="IVsHierarchy"/> object.</param>
        /// <param name="propertyId">The property identifier.</param>
        /// <returns>The value of the property or <c>null</c> in case of failure.</returns>
        public static T GetPropertySafe<T>( this IVsHierarchy hierarchy, __VSHPROPID propertyId )
            where T : class
        {
            return GetPropertySafe( hierarchy, VSConstants.VSITEMID_ROOT, propertyId ) as T;
        }

        /// <summary>
        /// Safely gets the specified property from a hierarchy node. Any exception are ignored.
        /// </summary>
        /// <param name="hierarchy">The hierarchy from where to get the property.</param>
        /// <param name="itemId">The identifier of the node within the hierarchy for wihch the property should be
        /// retrieved.</param>
        /// <param name="propertyId">The identifier of the property.</param>
        /// <returns>The property value, or <c>null</c> in case of error or if the property cannot be retrieved.
        /// </returns>
        public static object GetPropertySafe( this IVsHierarchy hierarchy, uint itemId, __VSHPROPID propertyId )
        {
            try
            {
                object value = null;
                if ( hierarchy != null )
                {
                    hierarchy.GetProperty( itemId, (int) propertyId, out value );
                }
                return value;
            }
            catch ( Exception )
            {
                return null;
            }
        }

        public static bool IsExpandable( this IVsHierarchy hierarchy )
        {
            return IsExpandable( hierarchy, VSConstants.VSITEMID_ROOT );
        }

        public static bool IsExpandable( this IVsHierarchy hierarchy, uint childId )
        {
            object value = hierarchy.GetPropertySafe(
                childId,
                __VSHPROPID.VSHPROPID_Expandable );

            if ( value is bool )
            {
                return (bool) value;
            }
            else if ( value is int )
            {
                return (int) value != 0;
            }
            else
            {
                return false;
            }
        }

        public static uint GetFirstVisibleChildId( this IVsHierarchy hierarchy )
        {
            return GetFirstVisibleChildId( hierarchy, VSConstants.VSITEMID_ROOT );
        }

        public static uint GetFirstVisibleChildId( this IVsHierarchy hierarchy, uint childId )
        {
            object value = hierarchy.GetPropertySafe(
                childId,
                __VSHPROPID.VSHPROPID_FirstVisibleChild );

            if ( value is int )
            {
                return (uint) (int) value;
            }
            else if ( value is uint )
            {
                return (uint) value;
            }
            else
            {
                return (uint) VSConstants.VSITEMID_NIL;
            }
        }

        public static uint GetNextVisibleSibling( this IVsHierarchy hierarchy, uint childId )
        {
            object value = hierarchy.GetPropertySafe(
                childId,
                __VSHPROPID.VSHPROPID_NextVisibleSibling );

            if ( value is int )
            {
                return (uint) (int) value;
            }
            else if ( value is uint )
            {
                return (uint) value;
            }
            else
            {
                return (uint) VSConstants.VSITEMID_NIL;
            }
        }
    }
}
