/*
 * Declares an abstract subclass of CustomAttributeQuickActionRule that adds no members of its own.
 */
namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    using global::PostSharp.VisualStudio.Services.QuickAction;

    public abstract class ArchitectureConstraintRule : CustomAttributeQuickActionRule
    {
    }
}
