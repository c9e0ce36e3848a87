/*
 * Builds quick-action instances for a context by asking each action in turn, awaiting one before
 * starting the next. It returns them sorted by QuickActionInstanceComparer. The overload without a
 * predicate passes null, which keeps every non-null instance.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public static class QuickActionExtensions
    {
        public static ValueTask<List<IQuickActionInstance>> CreateInstancesAsync( this IEnumerable<IQuickAction> actions, QuickActionContext context, CancellationToken cancellationToken) => 
            CreateInstancesAsync(actions, context, null, cancellationToken);
        
        public static async ValueTask<List<IQuickActionInstance>> CreateInstancesAsync( this IEnumerable<IQuickAction> actions, QuickActionContext context, System.Predicate<IQuickActionInstance> instancePredicate, CancellationToken cancellationToken)
        {
            List<IQuickActionInstance> instances = new List<IQuickActionInstance>();

            foreach ( IQuickAction action in actions )
            {
                IQuickActionInstance instance = await action.CreateInstanceAsync( context, cancellationToken );

                // An action that yields null for this context contributes nothing and is not
                // offered to the predicate.
                if ( instance != null )
                {
                    if ( instancePredicate == null || instancePredicate(instance))
                    {
                        instances.Add( instance );
                    }
                }
            }

            // Sorting happens once, after filtering. Ascending order puts lower Priority values
            // first.
            instances.Sort( QuickActionInstanceComparer.Instance );

            return instances;
        }
    }
}
