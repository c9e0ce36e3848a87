using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Immutable]
    public abstract partial class ArchitectureConstraintActionRule : CustomAttributeQuickActionRule
    {
    }
}
