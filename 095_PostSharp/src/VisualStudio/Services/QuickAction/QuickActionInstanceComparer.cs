/*
 * Orders quick action instances for display. Lower priority comes first, then instances without a
 * dialog before those with one, then captions in ordinal order. Sort applies this comparer through
 * OrderBy, which keeps equal instances in their input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Compares QuickActionInstances based on their priority, dialog-existence, and caption
    /// </summary>
    internal class QuickActionInstanceComparer : IComparer<IQuickActionInstance>
    {
        public static IEnumerable<IQuickActionInstance> Sort( IEnumerable<IQuickActionInstance> instances )
        {
            return instances.OrderBy( instance => (IQuickActionInstance) instance, new QuickActionInstanceComparer() );
        }

        public int Compare( IQuickActionInstance a, IQuickActionInstance b )
        {
            // Reference equality, so only the same instance is equal without going through the
            // comparisons.
            if ( a == b )
                return 0;

            var priority = a.Priority.CompareTo( b.Priority );
            if ( priority != 0 )
                return priority;
            
            var ahasdialog = a.HasDialog ? 1 : 0;
            var bhasdialog = b.HasDialog ? 1 : 0;
            // If priorities are equal and a has a dialog while b does not, the result is 1 - 0 =
            // 1, so a sorts after b.
            var diffdialog = ahasdialog - bhasdialog;

            if ( diffdialog != 0 )
                return diffdialog;

            return string.Compare( a.Caption, b.Caption, StringComparison.Ordinal );
        }
    }
}
