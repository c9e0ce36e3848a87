/*
 * Runs an ordered list of wizard parts as pages and shows one of them at a time. The sequence is
 * itself a part of its parent controller, so sequences can nest. A process that is appended
 * becomes a child sequence. BranchAsync drops every part after the current page and appends new
 * ones. Moving forward selects the next visible part, and when none is left it hands control to
 * the parent controller. Each part gets a bookmark made from the sequence's bookmark plus the
 * part's index, and GoToBookmarkAsync follows such a bookmark down through the nested levels.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace PostSharp.Settings.Wizard
{
    /// <summary>
    /// A linear series of wizard parts.
    /// </summary>
    [ThreadAffine]
    class WizardSequence : IWizardController, IWizardPart
    {
        /// <summary>
        /// The position of a part in this list is its page index, and pageToIndexDictionary mirrors
        /// it.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableCollection<IWizardPart> parts = new AdvisableCollection<IWizardPart>();
        /// <summary>
        /// -1 means no page is selected, so GoToNextPageAsync starts scanning at index 0 and
        /// OnActivatedAsync knows it must make the first selection.
        /// </summary>
        private int selectedPageIndex = -1;
        [Reference] private IWizardPart selectedPart;
        /// <summary>
        /// Lets BranchAsync reject a part the sequence already holds.
        /// </summary>
        [Child]
        private AdvisableDictionary<IWizardPart, int> pageToIndexDictionary = new AdvisableDictionary<IWizardPart, int>();
        /// <summary>
        /// Either the wizard's own controller or, for a child sequence, the enclosing
        /// WizardSequence.
        /// </summary>
        [Reference]
        public IWizardController Controller { get; set; }
        /// <summary>
        /// Stays null until AssignBookmarkAsync runs, which then derives bookmarks for all parts
        /// added before it.
        /// </summary>
        [Reference] private WizardBookmark sequenceBookmark;

        public WizardSequence([NotNull] IWizardController controller)
        {
            this.Controller = controller;
        }

        /// <summary>
        /// Appends processes to the current sequence.
        /// </summary>
        /// <param name="processes">The processes to be added.</param>
        public async Task AppendProcessesAsync(IEnumerable<IWizardProcess> processes)
        {
            // A null collection appends nothing.
            if (processes != null)
            {
                foreach (IWizardProcess process in processes)
                {
                    // Each process is awaited in turn, so the processes' parts keep their order.
                    await this.AppendProcessAsync(process);
                }
            }
        }

        /// <summary>
        /// Appends a process to the current sequence.
        /// </summary>
        /// <param name="process">A process to be added.</param>
        private async Task AppendProcessAsync(IWizardProcess process)
        {
            // The child's controller is this sequence, so when the child runs out of pages its
            // GoToNextPageAsync call moves this sequence forward.
            WizardSequence childSequence = new WizardSequence(this);
            IWizardPart[] parts = await process.GetPartsAsync(childSequence);
            await childSequence.AppendPartsAsync(parts);
            // The whole child sequence is added here as a single part.
            await AppendPartsAsync(childSequence);
        }

        /// <summary>
        /// Appends parts to the current sequence.
        /// </summary>
        /// <param name="parts">Wizards parts to be added.</param>
        private async Task AppendPartsAsync(params IWizardPart[] parts)
        {
            // New indexes continue after the existing ones: with 3 parts already present, two new
            // parts get indexes 3 and 4.
            int firstIndex = this.parts.Count;
            this.parts.AddRange(parts);

            for (int i = 0; i < parts.Length; i++ )
            {
                this.pageToIndexDictionary.Add(parts[i], firstIndex + i);

                // If the sequence already has a bookmark, there are some parts that require it.
                if (this.sequenceBookmark != null)
                {
                    // Assign a bookmark derived from the sequence's bookmark.
                    await parts[i].AssignBookmarkAsync(new WizardBookmark(this.sequenceBookmark, firstIndex + i));
                }
            }
        }

        /// <summary>
        /// Adds parts if not already here and goes to the first page of this sequence.
        /// </summary>
        /// <param name="parts">Parts to be added to the sequence. If it's already there, they will not be added.</param>
        public async Task BranchAsync(params IWizardPart[] parts)
        {
            // Drops every part after the selected page. With 5 parts and page 1 selected, 3 parts
            // (indexes 2 to 4) go. With nothing selected (-1), all parts go.
            int partsToRemove = this.parts.Count - this.selectedPageIndex - 1;

            if (partsToRemove > 0)
            {
                // Dictionary entries are removed first because this loop reads this.parts[i]
                // before RemoveRange shifts the list.
                for (int i = this.selectedPageIndex + 1; i < this.parts.Count; i++)
                {
                    this.pageToIndexDictionary.Remove(this.parts[i]);
                }

                this.parts.RemoveRange(this.selectedPageIndex + 1, partsToRemove);
            }

            foreach (IWizardPart part in parts)
            {
                // Checked after the truncation, so a removed part can be added again. A part at or
                // before the current page throws, and any parts earlier in the array stay added.
                if (this.pageToIndexDictionary.ContainsKey(part))
                {
                    throw new InvalidOperationException("The sequence already contains this part.");
                }

                int partIndex = this.parts.Count;
                this.parts.Add(part);
                this.pageToIndexDictionary.Add(part, partIndex);

                if (this.sequenceBookmark != null)
                {
                    await part.AssignBookmarkAsync(new WizardBookmark(this.sequenceBookmark, partIndex));
                }
            }

            // Selects the first visible new part, or passes on to the controller if none is
            // visible.
            await GoToNextPageAsync();
            // The part list has changed, so the labels are refreshed.
            await Controller.OnLabelsChangedAsync();
        }

        /// <summary>
        /// Selects a page.
        /// </summary>
        private async Task SelectPageAsync(int pageIndex)
        {
            // The old part is deactivated and unsubscribed first, so its later property changes
            // are no longer forwarded.
            if (selectedPart != null)
            {
                await selectedPart.OnInactivatedAsync();
                selectedPart.PropertyChanged -= this.OnSelectedPartPropertyChanged;
            }

            this.selectedPageIndex = pageIndex;
            this.selectedPart = parts[pageIndex];

            await selectedPart.OnActivatedAsync();
            // A null property name reports that every property may have changed, since Caption,
            // Content and the button states all follow the selected part.
            OnPropertyChanged(null);

            // The handler is attached after activation, so changes raised inside OnActivatedAsync
            // are covered only by the null notification above.
            selectedPart.PropertyChanged += this.OnSelectedPartPropertyChanged;
        }

        private void OnSelectedPartPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-raises with this sequence as the sender, so the parent sees the selected part's
            // changes as the sequence's own.
            this.PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Goes to the next page in the sequence.
        /// </summary>
        public async Task GoToNextPageAsync()
        {
            // Invisible parts are skipped. With index 1 selected and part 2 hidden, part 3 is
            // chosen.
            for (int i = this.selectedPageIndex + 1; i < this.parts.Count; i++)
            {
                if (this.parts[i].IsPartVisible)
                {
                    await SelectPageAsync(i);
                    return;
                }
            }
            
            // Past the end, the parent controller advances. For a child sequence this moves the
            // parent past the child.
            await this.Controller.GoToNextPageAsync();
        }

        /// <summary>
        /// Ends the current branch.
        /// </summary>
        public Task EndSequenceAsync()
        {
            // Leaves the sequence at once without visiting its remaining parts.
            return this.Controller.GoToNextPageAsync();
        }

        #region IWizardController support.
        
        /// <summary>
        /// Closing and label updates are passed straight up to the parent controller.
        /// </summary>
        Task IWizardController.CloseAsync(bool success)
        {
            return this.Controller.CloseAsync(success);
        }

        Task IWizardController.OnLabelsChangedAsync()
        {
            return this.Controller.OnLabelsChangedAsync();
        }

        #endregion

        #region IWizardPart support.

        /// <summary>
        /// Raises the <see cref="PropertyChanged"/> event.
        /// </summary>
        /// <param name="propertyName">Name of the changed property.</param>
        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Caption
        {
            get { return this.selectedPart?.Caption; }
        }

        public bool NextButtonEnabled
        {
            // With no part selected, the buttons are enabled and IsFinal below is false.
            get { return this.selectedPart == null || this.selectedPart.NextButtonEnabled; }
        }

        public bool BackButtonEnabled
        {
            get { return this.selectedPart == null || this.selectedPart.BackButtonEnabled; }
        }

        public bool CancelButtonEnabled
        {
            get { return this.selectedPart == null || this.selectedPart.CancelButtonEnabled; }
        }

        public bool IsFinal
        {
            get { return this.selectedPart != null && this.selectedPart.IsFinal; }
        }

        public System.Windows.FrameworkElement Content
        {
            get { return this.selectedPart?.Content; }
        }

        public async Task OnCancelAsync()
        {
            if (this.selectedPart != null)
                await this.selectedPart.OnCancelAsync();
        }

        public async Task OnNextAsync()
        {
            if (selectedPart != null)
                await this.selectedPart.OnNextAsync();
        }

        public async Task OnActivatedAsync()
        {
            // The first activation selects the first visible page. Later activations reactivate
            // the current part without moving.
            if (this.selectedPageIndex == -1)
            {
                await this.GoToNextPageAsync();
            }
            else if (this.selectedPart != null)
            {
                await this.selectedPart.OnActivatedAsync();
            }
        }

        public async Task OnInactivatedAsync()
        {
            if (this.selectedPart != null)
            {
                await this.selectedPart.OnInactivatedAsync();
            }
        }

        #endregion

        #region IWizardPart members involving wizard bookmarks.

        public WizardBookmark CurrentBookmark
        {
            // Returns the deepest selected part's bookmark, or this sequence's own bookmark when
            // nothing is selected.
            get { return this.selectedPart != null ? this.selectedPart.CurrentBookmark : this.sequenceBookmark; }
        }

        public async Task AssignBookmarkAsync(WizardBookmark bookmark)
        {
            // Every existing part gets a new bookmark. Parts added later get theirs in
            // AppendPartsAsync or BranchAsync.
            this.sequenceBookmark = bookmark;
            
            for (int i = 0; i < this.parts.Count; i++)
            {
                await this.parts[i].AssignBookmarkAsync(new WizardBookmark(this.sequenceBookmark, i));
            }
            
        }

        public async Task GoToBookmarkAsync(WizardBookmark bookmark, int level = 0)
        {
            // bookmark[level] is the page index at this nesting depth. For [2, 0], this sequence
            // selects part 2 and that part, itself a sequence, selects its part 0.
            await SelectPageAsync(bookmark[level]);
            if (this.selectedPart != null)
            {
                await this.selectedPart.GoToBookmarkAsync(bookmark, level + 1);
            }
        }

        public async Task PopulateLabelsAsync(IList<IWizardLabel> labels)
        {
            // Labels come from every part, not just the visible or selected ones.
            foreach (var part in this.parts)
            {
                await part.PopulateLabelsAsync(labels);
            }
        }

        bool IWizardPart.IsPartVisible
        {
            // An empty sequence reports itself invisible, so the parent's GoToNextPageAsync skips
            // it.
            get { return this.parts.Count > 0; }
        }

        #endregion
    }
}
