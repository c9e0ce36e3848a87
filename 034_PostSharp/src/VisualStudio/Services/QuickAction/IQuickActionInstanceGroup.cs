/*
 * A quick action instance that contains child instances.
 */
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.QuickAction;

public interface IQuickActionInstanceGroup : IQuickActionInstance, IQuickActionProperties
{
    IEnumerable<IQuickActionInstance> Children { get; }
}
