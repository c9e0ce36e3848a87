/*
 * Quick action that puts ComponentInternalAttribute on a type or member, restricting its use to
 * the types it names. It differs from the namespace variant in the visibilities it accepts and in
 * writing an attribute argument.
 */
using System.ComponentModel.Composition;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export( typeof(IQuickAction) )]
    internal class ComponentInternalConstraintTypeAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// Accepts protected or internal elements and both of their combinations. Public and
        /// private elements are never offered this action.
        /// </summary>
        public ComponentInternalConstraintTypeAction()
            : base(
                "Prohibit use outside of given types",
                QuickActionCategory.Architecture,
                typeof(ComponentInternalAttribute).FullName,
                PackageSpec.PostSharp30Package,
                MulticastTargets.AnyType | MulticastTargets.AnyMember,
                MulticastAttributes.Protected | MulticastAttributes.Internal | MulticastAttributes.InternalAndProtected |
                MulticastAttributes.InternalOrProtected )
        {
            DefaultVisibility = QuickActionVisibility.Default;
            Description = "Prohibit the use of this element of code outside of specified types.";

            AttributeArguments.Add( "typeof(TODO)" );
        }
    }
}
