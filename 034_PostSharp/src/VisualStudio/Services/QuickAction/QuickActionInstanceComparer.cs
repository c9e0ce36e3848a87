/*
 * Orders quick-action instances by ascending Priority. Among equal priorities, instances without a
 * dialog come before those with one, and remaining ties are broken by Caption using ordinal
 * comparison. Everything uses the shared Instance, since the constructor is private.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    class QuickActionInstanceComparer : IComparer<IQuickActionInstance>
    {
        private QuickActionInstanceComparer()
        {
        }

        /// <summary>
        /// OrderBy is a stable sort, so instances that Compare reports equal keep their input
        /// order. List.Sort gives no such guarantee.
        /// </summary>
        public static IEnumerable<IQuickActionInstance> Sort(IEnumerable<IQuickActionInstance> instances)
        {
            return instances.OrderBy( instance => instance, Instance );
        }

        public int Compare( IQuickActionInstance a, IQuickActionInstance b )
        {
            // The same reference compares equal at once, before any property is read.
            if (ReferenceEquals(a,b))
            {
                return 0;
            }

            float aPriority = a.Priority;
            float bPriority = b.Priority;

            int priorityComparison = aPriority.CompareTo( bPriority );

            if (priorityComparison != 0)
            {
                return priorityComparison;
            }

            // Example: with equal priorities, if a has a dialog and b does not, the result is 1 -
            // 0 = 1, so b sorts first.
            int aHasDialog = a.HasDialog ? 1 : 0;
            int bHasDialog = b.HasDialog ? 1 : 0;

            if (aHasDialog != bHasDialog)
            {
                return aHasDialog - bHasDialog;
            }

            // Ordinal comparison ignores culture and compares character codes, so "Z" sorts before
            // "a".
            return string.Compare( a.Caption, b.Caption, StringComparison.Ordinal );
        }

        public static readonly QuickActionInstanceComparer Instance = new QuickActionInstanceComparer();
    }
}
