/*
 * Turns quick actions into sorted instances for one context. Each action creates an instance, and
 * null instances are dropped. The optional predicate then filters the rest, and
 * QuickActionInstanceComparer sorts what remains. The query is deferred, so CreateInstance runs
 * again on each enumeration.
 */
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public static class QuickActionExtensions
    {
        public static IEnumerable<IQuickActionInstance> CreateInstances(
            this IEnumerable<IQuickAction> actions,
            QuickActionContext context,
            System.Predicate<IQuickActionInstance> predicate = null)
        {
            return actions
                .Select(action => action.CreateInstance(context))
                .Where(instance => instance != null && (predicate == null || predicate(instance)))
                .OrderBy(instance => instance, new QuickActionInstanceComparer());
        }
    }
}
