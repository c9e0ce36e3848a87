/*
 * Offers one Architecture entry that opens a selection dialog listing the other Architecture quick
 * actions that apply to the current code element. The SelectActionAction base receives the dialog
 * title and texts along with the acceptable targets, and it gets the dialog's contents from
 * GetActions.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Constraints;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Architecture
{
    [Export( typeof(IQuickAction) )]
    internal class AddConstraintAction : SelectActionAction
    {
        public AddConstraintAction() : base( "Add architecture constraint",
                                             MulticastTargets.AnyType | MulticastTargets.AnyMember,
                                             MulticastAttributes.Default,
                                             new SelectActionOptions( "Select Constraint",
                                                                      "Select an architecture constraint.",
                                                                      "The following architecture constraints are available to apply to the current element of code." ) )
        {
            // Hides the entry when the project's target framework is not compatible with the
            // package that provides the constraints.
            AddFilter( new Filters.PackageCompatibilityFilter(NuGet.PackageSpec.PostSharp30Package) );
            Category = QuickActionCategory.Architecture;
            Description = "Open a dialog box that allows you to choose between available architecture constraints.";
        }

        protected override IEnumerable<IQuickActionInstance> GetActions( IQuickActionProvider quickActionProvider, QuickActionContext context )
        {
            // Leaves out its own type, so the dialog does not list itself among the constraints it
            // offers. Every remaining Architecture action becomes an instance bound to the same
            // context.
            return
                quickActionProvider.GetActions(
                    context,
                    action => action.Category == QuickActionCategory.Architecture && action.GetType() != typeof(AddConstraintAction) )
                    .CreateInstances( context );
        }
    }
}
