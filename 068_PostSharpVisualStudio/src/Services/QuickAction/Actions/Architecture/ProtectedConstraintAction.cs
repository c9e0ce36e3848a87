/*
 * Quick action that puts ProtectedAttribute on a type or member, so that only the declaring class
 * and its derived classes may use it.
 */
using System.ComponentModel.Composition;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export( typeof(IQuickAction) )]
    internal class ProtectedConstraintAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// Accepts public or internal elements. Elements that are already protected or private are
        /// not offered the action.
        /// </summary>
        public ProtectedConstraintAction()
            : base(
                "Prohibit use outside of the current class family",
                QuickActionCategory.Architecture,
                typeof(ProtectedAttribute).FullName,
                PackageSpec.PostSharp30Package,
                MulticastTargets.AnyType | MulticastTargets.AnyMember,
                MulticastAttributes.Public | MulticastAttributes.Internal)
        {
            // Shown by default, like the other constraint actions.
            DefaultVisibility = QuickActionVisibility.Default;

            Description = "Similar to the 'protected' keyword. Use this constraint when an element of code must be public for technical reasons, but should not be used outside of the current and children classes.";
        }
    }
}
