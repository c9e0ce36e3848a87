/*
 * Holds quick-action state for a class, keeping one view model per reference-type field of a given
 * code element, and PopulateMembers rebuilds that list.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.Dialogs.Model;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [ReaderWriterSynchronized]
    public class AggregatableClientActionInstanceState : CustomAttributeQuickActionInstanceState
    {
        public void PopulateMembers(ICodeElement type)
        {
            // Clearing first makes each call replace the list rather than append, so a repeated
            // call does not duplicate fields.
            this.Members.Clear();

            foreach ( var literalField in type.GetReferenceTypeFields() )
            {
                this.Members.Add( new AggregatableFieldViewModel( literalField ) );
            }
        }

        [Child]
        public AdvisableCollection<AggregatableFieldViewModel> Members { get; private set; } = new AdvisableCollection<AggregatableFieldViewModel>();
    }
}
