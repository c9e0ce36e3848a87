/*
 * Base for model actions that target classes only. It fixes the target to MulticastTargets.Class
 * and the attributes to MulticastAttributes.Instance for every subclass.
 */
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    internal abstract class ModelClassLevelQuickAction : ModelQuickAction
    {
        protected ModelClassLevelQuickAction( string quickActionName, string customAttributeTypeName, PackageSpec packageSpec )
            : base( quickActionName, customAttributeTypeName, packageSpec, MulticastTargets.Class,
                    MulticastAttributes.Instance )
        {
        }
    }
}
