/*
 * Quick action that puts InternalAttribute on a type or member, so that it cannot be used from
 * outside the current project.
 */
using System.ComponentModel.Composition;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export( typeof(IQuickAction) )]
    internal class InternalConstraintAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// Only public elements are accepted. Elements that are already internal or private are
        /// never offered the action.
        /// </summary>
        public InternalConstraintAction()
            : base(
                "Prohibit use outside of the current project",
                QuickActionCategory.Architecture,
                typeof(InternalAttribute).FullName,
                PackageSpec.PostSharp30Package,
                MulticastTargets.AnyType | MulticastTargets.AnyMember,
                MulticastAttributes.Public)
        {
            // Shown by default, like the other Architecture constraints in this folder.
            DefaultVisibility = QuickActionVisibility.Default;

            Description = "Similar to the 'internal' keyword. Use this constraint when an element of code must be public for technical reasons, but should not be used outside of the current project.";
        }
    }
}
