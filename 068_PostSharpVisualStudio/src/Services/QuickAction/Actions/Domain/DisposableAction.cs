/*
 * Domain quick action that adds DisposableAttribute to an instance class. Applying it goes through
 * AggregatableClientActionInstance.
 */
using System.ComponentModel.Composition;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.NuGet;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof(IQuickAction) )]
    internal sealed class DisposableAction : ModelClassLevelQuickAction
    {
        public DisposableAction()
            : base( "Auto-dispose children",
                    typeof(DisposableAttribute).FullName,
                    PackageSpec.Model40Package )
        {
            Description = "Allow the class to participate in parent-child relationships; implement the IAggregatable interface.";
        }

        /// <summary>
        /// Shares its instance type with the other class-level model actions.
        /// </summary>
        public override QuickActionInstance CreateInstance( QuickActionContext context )
        {
            return new AggregatableClientActionInstance( this, context );
        }
    }
}
