/*
 * Quick action that puts InternalImplementAttribute on a public interface, so that the interface
 * cannot be implemented in another assembly.
 */
using System.ComponentModel.Composition;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export( typeof(IQuickAction) )]
    internal class InternalImplementConstraintAction : CustomAttributeQuickAction
    {
        /// <summary>
        /// MulticastTargets.Interface narrows the target to interfaces. The other constraints in
        /// this folder accept any type or member.
        /// </summary>
        public InternalImplementConstraintAction()
            : base(
                "Prevents interface implementation in a different assembly",
                QuickActionCategory.Architecture,
                typeof(InternalImplementAttribute).FullName,
                PackageSpec.PostSharp30Package,
                MulticastTargets.Interface,
                MulticastAttributes.Public )
        {
            // Shown by default, so the action appears without extra configuration.
            DefaultVisibility = QuickActionVisibility.Default;
            Description = "ReferentialConstraint that, when applied on an interface, prevents it to be implemented in a different assembly. This constraint should be used when the author of an interface does not expect users to implement the interface and wants to reserve the possibility to add new methods to the interface.";
        }
    }
}
