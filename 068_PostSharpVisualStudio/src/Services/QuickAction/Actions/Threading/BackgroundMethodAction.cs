/*
 * Registers a method-level action that applies PostSharp.Patterns.Threading.BackgroundAttribute
 * from the Threading 3.0 package to non-abstract methods.
 */
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.QuickAction.Filters;
using Extensibility = PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Threading
{
    [Export(typeof(IQuickAction))]
    sealed class BackgroundMethodAction : CustomAttributeQuickAction
    {
        public BackgroundMethodAction() : base("Execute method in the background", QuickActionCategory.Threading, "PostSharp.Patterns.Threading.BackgroundAttribute", PackageSpec.Threading30Package, Extensibility.MulticastTargets.Method, Extensibility.MulticastAttributes.NonAbstract)
        {
            Description = "Execute the method in the background using System.Threading.Task.";
            // Three filters are added: the DispatchedAttribute filter and the by-ref parameter
            // filter are negated, and the void return type filter is not.
            AddFilter(new CustomAttributeFilter("PostSharp.Patterns.Threading.DispatchedAttribute").Negate());
            AddFilter(new VoidReturnTypeFilter());
            AddFilter(new HasByRefParameter().Negate());

        }

    }
}
