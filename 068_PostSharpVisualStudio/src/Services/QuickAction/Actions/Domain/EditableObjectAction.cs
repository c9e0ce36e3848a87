/*
 * Domain quick action that adds EditableObjectAttribute to an instance class. Applying it goes
 * through AggregatableClientActionInstance.
 */
using System.ComponentModel.Composition;
using PostSharp.Patterns.Recording;
using PostSharp.VisualStudio.Services.NuGet;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof(IQuickAction) )]
    internal sealed class EditableObjectAction : ModelClassLevelQuickAction
    {
        public EditableObjectAction()
            : base( "Implement IEditableObject",
                    typeof(EditableObjectAttribute).FullName,
                    PackageSpec.Model40Package )
        {
            Description = "Implement the IEditableObject interface and allow changes in objects to be canceled when the parent UI transaction is canceled.";
        }

        /// <summary>
        /// Uses the instance type shared by the other class-level model actions.
        /// </summary>
        public override QuickActionInstance CreateInstance( QuickActionContext context )
        {
            return new AggregatableClientActionInstance( this, context );
        }
    }
}
