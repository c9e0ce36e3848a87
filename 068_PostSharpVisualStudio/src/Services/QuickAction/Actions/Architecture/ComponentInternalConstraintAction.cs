/*
 * Quick action that puts ComponentInternalAttribute on a type or member, so that it cannot be used
 * outside its own namespace or any child namespace.
 */
using System.ComponentModel.Composition;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export( typeof(IQuickAction) )]
    internal class ComponentInternalConstraintAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// Any type or member may be targeted, but MulticastAttributes.Internal limits the offer to
        /// elements that are declared internal.
        /// </summary>
        public ComponentInternalConstraintAction()
            : base(
                "Prohibit use outside of the current namespace",
                QuickActionCategory.Architecture,
                typeof(ComponentInternalAttribute).FullName,
                PackageSpec.PostSharp30Package,
                MulticastTargets.AnyType | MulticastTargets.AnyMember,
                MulticastAttributes.Internal)
        {
            // Shown by default, whereas the threading model actions start hidden.
            DefaultVisibility = QuickActionVisibility.Default;

            Description = "Prohibit the use of this element of code outside of its namespace or children namespaces.";
        }
    }
}
