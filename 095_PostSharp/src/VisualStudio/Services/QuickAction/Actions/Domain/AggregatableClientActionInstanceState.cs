/*
 * Keeps quick-action state listing one view model for each reference-type field of a code element;
 * PopulateMembers rebuilds that list whenever a type is supplied.
 */
using PostSharp.VisualStudio.Model;
using PostSharp.Model;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.Dialogs.Model;
using PostSharp.Patterns.Recording;
using PostSharp.Patterns.Xml;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain 
{
    [ReaderWriterSynchronized]
    public class AggregatableClientActionInstanceState : CustomAttributeQuickActionInstanceState
    {
        [Child]
        public AdvisableCollection<AggregatableFieldViewModel> Members { get; private set; } = new AdvisableCollection<AggregatableFieldViewModel>();


        public void PopulateMembers(ICodeElement type)
        {
                        
            // Clearing first makes repeated calls replace the list rather than append, so only the
            // latest type's fields remain.
            this.Members.Clear();


            foreach (ICodeElement member in type.GetReferenceTypeFields())
            {
                this.Members.Add(new AggregatableFieldViewModel(member));
            }
        }
    }
}
