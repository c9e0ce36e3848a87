/*
 * Orders quick-action instances by ascending Priority. Ties go to instances without a dialog
 * before those with one, and remaining ties are broken by ordinal caption order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    class QuickActionInstanceComparer : IComparer<IQuickActionInstance>
    {
        public static IEnumerable<IQuickActionInstance> Sort( IEnumerable<IQuickActionInstance> instances ) => instances.OrderBy( instance => instance, new QuickActionInstanceComparer() );

        public int Compare( IQuickActionInstance a, IQuickActionInstance b )
        {
            // The same instance compares equal without reading any of its members.
            if ( a == b )
            {
                return 0;
            }

            var priorityComparison = a.Priority.CompareTo( b.Priority );

            if ( priorityComparison != 0 )
            {
                return priorityComparison;
            }

            // Mapping the flags to 1 and 0 places dialog instances after non-dialog ones; for
            // example, 1 - 0 = 1 sorts a after b.
            var aHasDialog = a.HasDialog ? 1 : 0;
            var bHasDialog = b.HasDialog ? 1 : 0;

            if ( aHasDialog != bHasDialog )
            {
                return aHasDialog - bHasDialog;
            }

            // The ordinal comparison keeps the caption order independent of the current culture.
            return string.Compare( a.Caption, b.Caption, StringComparison.Ordinal );
        }
    }
}
