/*
 * Wraps IVsHierarchy property reads so that callers get plain values instead of exceptions, and
 * builds navigation helpers on top of them. Each helper reads one property through
 * GetPropertySafe, using the root item when no item id is given, and converts the boxed result.
 * Expandability accepts either a bool or a nonzero int. Child and sibling ids accept int or uint
 * and fall back to VSITEMID_NIL. Visible children are walked by calling GetFirstVisibleChildId,
 * then GetNextVisibleSibling on each result until NIL comes back.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Utils
{
    internal static class HierarchyExtensions
    {
        public static object GetPropertySafe(this IVsHierarchy hierarchy, __VSHPROPID propertyId)
        {
            return hierarchy.GetPropertySafe((uint)VSConstants.VSITEMID.Root, propertyId);
        }

        public static object GetPropertySafe(this IVsHierarchy hierarchy, uint itemId, __VSHPROPID propertyId)
        {
            try
            {
                object value = null;
                // A null hierarchy skips the call and leaves value null; the returned HRESULT is
                // discarded, so only what the call wrote into value is returned.
                hierarchy?.GetProperty(itemId, (int)propertyId, out value);
                return value;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsExpandable(this IVsHierarchy hierarchy)
        {
            return hierarchy.IsExpandable((uint)VSConstants.VSITEMID.Root);
        }

        public static bool IsExpandable(this IVsHierarchy hierarchy, uint childId)
        {
            var value = hierarchy.GetPropertySafe(childId, (__VSHPROPID)__VSHPROPID2.VSHPROPID_Expandable);

            if (value is bool)
            {
                return (bool)value;
            }

            // Anything else, including null from a failed read, counts as not expandable.
            return value is int && (int)value != 0;
        }

        public static uint GetFirstVisibleChildId(this IVsHierarchy hierarchy)
        {
            return hierarchy.GetFirstVisibleChildId((uint)VSConstants.VSITEMID.Root);
        }

        public static uint GetFirstVisibleChildId(this IVsHierarchy hierarchy, uint childId)
        {
            var value = hierarchy.GetPropertySafe(childId, (__VSHPROPID)__VSHPROPID2.VSHPROPID_FirstVisibleChild);

            if (value is int)
            {
                // An id boxed as a negative int keeps its bit pattern, so -1 becomes 0xFFFFFFFF.
                return (uint)(int)value;
            }

            if (value is uint)
            {
                return (uint)value;
            }

            return VSConstants.VSITEMID_NIL;
        }

        public static uint GetNextVisibleSibling(this IVsHierarchy hierarchy, uint childId)
        {
            var value = hierarchy.GetPropertySafe(childId, (__VSHPROPID)__VSHPROPID2.VSHPROPID_NextVisibleSibling);

            if (value is int)
            {
                return (uint)(int)value;
            }

            if (value is uint)
            {
                return (uint)value;
            }

            return VSConstants.VSITEMID_NIL;
        }
    }
}
