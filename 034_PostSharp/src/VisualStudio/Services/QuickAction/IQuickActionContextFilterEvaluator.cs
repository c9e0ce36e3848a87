/*
 * Checks a QuickActionContext against a whole IQuickActionRule or against one IQuickActionFilter,
 * such as an entry of the rule's Filters list.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.QuickAction;

public interface IQuickActionContextFilterEvaluator
{
    ValueTask<bool> IsEligibleAsync(QuickActionContext context, IQuickActionRule rule, CancellationToken cancellationToken);

    ValueTask<bool> EvaluateFilterAsync(QuickActionContext context, IQuickActionFilter filter, CancellationToken cancellationToken);
}
