/*
 * Extension helpers that read properties from a Visual Studio project hierarchy without letting
 * errors escape. Every query goes through GetPropertySafe, which turns a null hierarchy or a
 * throwing implementation into a null result. The typed helpers then accept either of two boxed
 * shapes for a value and fall back to a default when the property is missing or of another type.
 * GetFirstVisibleChildId and GetNextVisibleSibling can be used together to walk the visible
 * children of an item until VSITEMID_NIL comes back.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;

namespace PostSharp.VisualStudio.Utils
{
    internal static class HierarchyExtensions
    {
        public static object GetPropertySafe(
            this IVsHierarchy hierarchy,
            __VSHPROPID propertyId)
        {
            // Queries the hierarchy's root item.
            return GetPropertySafe(hierarchy, VSConstants.VSITEMID_ROOT, propertyId);
        }

        public static object GetPropertySafe(
            this IVsHierarchy hierarchy,
            uint itemId,
            __VSHPROPID propertyId)
        {
            try
            {
                object property = null;
                // The returned status code is not checked, so the result is whatever GetProperty
                // wrote to the out parameter; a null hierarchy skips the call and yields null.
                hierarchy?.GetProperty(itemId, (int)propertyId, out property);
                return property;
            }
            catch (Exception)
            {
                // Better to return null than to bring down VS if a language service
                // doesn't completely implement the functionality and just throws a fail
                // case insteadf  expected of some properties.
                return null;
            }
        }

        public static bool IsExpandable(
            this IVsHierarchy hierarchy)
        {
            return hierarchy.IsExpandable(VSConstants.VSITEMID_ROOT);
        }

        public static bool IsExpandable(
            this IVsHierarchy hierarchy,
            uint childId)
        {
            // Check for __VSHPROPID.VSHPROPID_Expandable.
            var expandable = hierarchy.GetPropertySafe(
                childId,
                __VSHPROPID.VSHPROPID_Expandable);
            // Providers may box this flag as bool or as int, so both are accepted.
            if (expandable is bool)
            {
                return (bool)expandable;
            }
            else if (expandable is int)
            {
                // Any nonzero int counts as expandable, so 1 gives true and 0 gives false.
                return (int)expandable != 0;
            }

            // A null result or a value of any other type is read as not expandable.
            return false;
        }

        public static uint GetFirstVisibleChildId(this IVsHierarchy hierarchy)
        {
            return hierarchy.GetFirstVisibleChildId(VSConstants.VSITEMID_ROOT);
        }

        public static uint GetFirstVisibleChildId(
            this IVsHierarchy hierarchy,
            uint childId)
        {
            var firstVisibleChild = hierarchy.GetPropertySafe(
                childId,
                __VSHPROPID.VSHPROPID_FirstVisibleChild);
            if (firstVisibleChild is int)
            {
                // The int is reinterpreted bit for bit as uint, because the cast is unchecked by
                // default; for example, -1 becomes 4294967295.
                return (uint)(int)firstVisibleChild;
            }
            else if (firstVisibleChild is uint)
            {
                return (uint)firstVisibleChild;
            }

            // A missing property, or a value that is neither int nor uint, is reported as
            // VSITEMID_NIL.
            return VSConstants.VSITEMID_NIL;
        }

        public static uint GetNextVisibleSibling(
            this IVsHierarchy hierarchy,
            uint childId)
        {
            var nextVisibleSibling = hierarchy.GetPropertySafe(
                childId,
                __VSHPROPID.VSHPROPID_NextVisibleSibling);
            if (nextVisibleSibling is int)
            {
                return (uint)(int)nextVisibleSibling;
            }
            else if (nextVisibleSibling is uint)
            {
                return (uint)nextVisibleSibling;
            }

            return VSConstants.VSITEMID_NIL;
        }
    }
}
