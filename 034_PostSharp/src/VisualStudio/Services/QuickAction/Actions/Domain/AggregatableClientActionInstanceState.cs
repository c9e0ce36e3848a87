/*
 * Holds the quick-action state that lists a type's reference-type fields as view models.
 * PopulateMembers rebuilds that list, putting collection fields ahead of the others.
 */
using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.View.Dialogs.Model;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [ReaderWriterSynchronized]
    public class AggregatableClientActionInstanceState : CustomAttributeQuickActionInstanceState
    {
        #region Members

        [Child]
        public AdvisableCollection<AggregatableFieldViewModel> Members { get; private set; } = new AdvisableCollection<AggregatableFieldViewModel>();

        #endregion

        #region Methods

        public void PopulateMembers(ICodeElement type)
        {
            // Clearing first means a repeated call replaces the list instead of appending to it.
            this.Members.Clear();

            // Fields go into two lists so that collections can be added first, while each list
            // keeps the order in which the fields were enumerated.
            var finalMembers = new List<AggregatableFieldViewModel>();
            var collectionMembers = new List<AggregatableFieldViewModel>();

            foreach (var field in type.GetReferenceTypeFields())
            {
                var fieldViewModel = new AggregatableFieldViewModel(field);
                if (fieldViewModel.IsCollection)
                {
                    collectionMembers.Add(fieldViewModel);
                }
                else
                {
                    finalMembers.Add(fieldViewModel);
                }
            }

            // For example, fields a, b, c where only b is a collection end up as b, a, c.
            this.Members.AddRange(collectionMembers);
            this.Members.AddRange(finalMembers);
        }

        #endregion
    }
}
