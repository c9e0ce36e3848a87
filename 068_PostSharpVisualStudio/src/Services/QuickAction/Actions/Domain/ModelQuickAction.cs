/*
 * Base for Domain-category custom attribute actions. It passes the targets and attributes through
 * to the base, and it makes these actions visible by default.
 */
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal abstract class ModelQuickAction : CustomAttributeQuickAction
    {
        protected ModelQuickAction( string quickActionName, string customAttributeTypeName, PackageSpec packageSpec,
                                    MulticastTargets acceptableTargets, MulticastAttributes acceptableAttributes )
            : base( quickActionName, QuickActionCategory.Domain, customAttributeTypeName, packageSpec, acceptableTargets, acceptableAttributes )
        {
            // The threading model actions set Hidden instead.
            DefaultVisibility = QuickActionVisibility.Default;
        }
    }
}
