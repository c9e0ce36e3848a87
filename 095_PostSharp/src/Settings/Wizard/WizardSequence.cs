/*
 * An ordered list of wizard parts that is itself a part and also the controller for its children,
 * so sequences nest inside each other. Selection moves forward through visible parts, and when
 * none is left it hands off to its own controller's GoToNextPage. Caption, content, button states
 * and Next/Cancel all forward to the selected part, and that part's PropertyChanged events are
 * re-raised as this sequence's own. Bookmarks carry one index per nesting level: AssignBookmark
 * hands them down and GoToBookmark follows them back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;


namespace PostSharp.Settings.Wizard
{
    [HasInheritedAttribute]
    [ThreadAffine]
    class WizardSequence : IWizardController, IWizardPart
    {
        /// <summary>
        /// Ordered pages; a position in this list is the page index used by selectedPageIndex and
        /// by bookmarks.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        AdvisableCollection<IWizardPart> parts;

        [Child]
        AdvisableDictionary<IWizardPart, int> pageToIndexDictionary;

        [Reference]
        public IWizardController Controller { get; set; }

        /// <summary>
        /// Starts with no page selected (-1), so the first GoToNextPage scans from index 0.
        /// </summary>
        public WizardSequence([Required] IWizardController controller)
        {
            this.parts = new AdvisableCollection<IWizardPart>();   
            this.selectedPageIndex = -1;
            this.pageToIndexDictionary = new AdvisableDictionary<IWizardPart, int>();
            this.Controller = controller;
        }

        /// <summary>
        /// A null process list leaves the sequence empty.
        /// </summary>
        public WizardSequence([Required] IWizardController controller, IEnumerable<IWizardProcess> processes)
            : this(controller)
        {
            if (processes != null)
            {
                foreach (var process in processes)
                {
                    this.AppendProcess(process);
                }
            }
        }

        /// <summary>
        /// Each process gets its own child sequence, which is passed to GetParts so its parts
        /// report to the child. The child is then added here as a single part.
        /// </summary>
        private void AppendProcess(IWizardProcess process)
        {
            var processSequence = new WizardSequence(this);
            processSequence.AppendParts(process.GetParts(processSequence));
            this.AppendParts(processSequence);
        }

        /// <summary>
        /// New parts take indices after the existing ones: with 3 parts, appending two gives them 3
        /// and 4. They get bookmarks only if this sequence already has one; otherwise
        /// AssignBookmark numbers them later.
        /// </summary>
        private void AppendParts(params IWizardPart[] parts)
        {
            var firstIndex = this.parts.Count;
            this.parts.AddRange(parts);
            for (int i = 0; i < parts.Length; i++)
            {
                this.pageToIndexDictionary.Add(parts[i], firstIndex + i);
                if (this.sequenceBookmark != null)
                {
                    parts[i].AssignBookmark(new WizardBookmark(this.sequenceBookmark, firstIndex + i));
                }
            }
        }

        /// <summary>
        /// For example, with 5 parts and index 1 selected, pagesAfterCurrentPage is 3, so indices 2
        /// to 4 are dropped and the new parts start at 2. With no page selected (-1), every part is
        /// dropped.
        /// </summary>
        public void Branch( params IWizardPart[] parts )
        {
            // Because we insert a branch, we must reset the sequence after the selected page

            // We have to remove existing parts
            var pagesAfterCurrentPage = this.parts.Count - this.selectedPageIndex - 1;

            if (pagesAfterCurrentPage > 0)
            {
                for (var i = this.selectedPageIndex + 1; i < this.parts.Count; i++)
                {
                    // Dictionary entries go first, while parts still holds the items at these
                    // indices.
                    this.pageToIndexDictionary.Remove(this.parts[i]);
                }

                this.parts.RemoveRange(this.selectedPageIndex + 1, pagesAfterCurrentPage);
            }

            foreach (var part in parts)
            {
                // A part already in the sequence throws, and this includes one appended earlier in
                // the same call.
                if (this.pageToIndexDictionary.ContainsKey(part))
                {
                    throw new InvalidOperationException("The sequence already contains this part.");
                }
                var partIndex = this.parts.Count;
                this.parts.Add( part );
                
                this.pageToIndexDictionary.Add(part, partIndex);
                if (this.sequenceBookmark != null)
                {
                    part.AssignBookmark( new WizardBookmark(this.sequenceBookmark, partIndex) );
                }
            }

            // Moves to the first visible new part, or to the controller if there is none, and then
            // reports that the labels may have changed.
            this.GoToNextPage();
            this.Controller.OnLabelsChanged();
        }

        // currently selected page in this sequence. -1 if none have been selected.
        // i.e. has been initialized, but "Start" button in the wizard has not been clicked.
        int selectedPageIndex;

        // currently selected part in this sequence
        [Reference]
        IWizardPart selectedPart;

        /// <summary>
        /// Unsubscribing from the old part stops its events being forwarded. Passing null to
        /// OnPropertyChanged marks every property as changed, since all of them are read from
        /// selectedPart.
        /// </summary>
        private void SelectPage(int pageIndex)
        {
            if (this.selectedPart != null)
            {
                this.selectedPart.OnInactivated();
                this.selectedPart.PropertyChanged -= this.OnSelectedPartPropertyChanged;
            }

            this.selectedPageIndex = pageIndex;
            this.selectedPart = this.parts[pageIndex];

            this.selectedPart.OnActivated();
            this.OnPropertyChanged( null );

            this.selectedPart.PropertyChanged += this.OnSelectedPartPropertyChanged;
        }

        private void OnSelectedPartPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged( this, e );
            }    
        }

        /// <summary>
        /// Invisible parts are skipped. If none is left, selectedPageIndex stays as it is and the
        /// controller moves on; for a nested sequence that controller is the parent, which then
        /// steps past this sequence.
        /// </summary>
        public void GoToNextPage()
        {
            for (var i = this.selectedPageIndex + 1; i < this.parts.Count; i++)
            {
                if (this.parts[i].IsPartVisible)
                {
                    this.SelectPage(i);
                    return;
                }
            }

            this.Controller.GoToNextPage();
        }

        /// <summary>
        /// Close and label changes pass straight up the controller chain.
        /// </summary>
        void IWizardController.Close( bool success )
        {
            Controller.Close(success);
        }

        void IWizardController.OnLabelsChanged()
        {
            Controller.OnLabelsChanged();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }

        public string Caption
        {
            get { return this.selectedPart?.Caption; }
        }

        public bool NextButtonEnabled
        {
            // With no selected part the buttons are enabled, while IsFinal is false.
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


        public FrameworkElement Content
        {
            get { return this.selectedPart?.Content; }
        }


        public void OnCancel()
        {
            this.selectedPart?.OnCancel();
        }

        public void OnNext()
        {
            this.selectedPart?.OnNext();
        }


        /// <summary>
        /// An empty sequence reports itself invisible, so a parent's GoToNextPage skips it.
        /// </summary>
        bool IWizardPart.IsPartVisible
        {
            get { return this.parts.Count > 0; }
        }

        /// <summary>
        /// The first activation selects the first visible page. Later activations re-activate the
        /// page that was left selected.
        /// </summary>
        public void OnActivated()
        {
            if (this.selectedPageIndex == -1)
            {
                this.GoToNextPage();
            }
            else
            {
                this.selectedPart?.OnActivated();
            }
        }

        public void OnInactivated()
        {
            this.selectedPart?.OnInactivated();
        }
  
        [Reference]
        WizardBookmark sequenceBookmark;

        public WizardBookmark CurrentBookmark
        {
            // Returns the deepest selected part's bookmark, or this sequence's own bookmark when
            // nothing is selected.
            get { return this.selectedPart != null ? this.selectedPart.CurrentBookmark : this.sequenceBookmark; }
        }


        /// <summary>
        /// Each child gets a bookmark made from this one plus its own index, so nested sequences
        /// build a path of indices.
        /// </summary>
        public void AssignBookmark(WizardBookmark bookmark)
        {
            this.sequenceBookmark = bookmark;
            for (var i = 0; i < this.parts.Count; i++)
            {
                this.parts[i].AssignBookmark( new WizardBookmark(this.sequenceBookmark, i) );
            }
        }

        /// <summary>
        /// bookmark[level] is the page index at this depth. The selected part is then asked to
        /// follow the next level.
        /// </summary>
        public void GoToBookmark(WizardBookmark bookmark, int level = 0)
        {             
            this.SelectPage( bookmark[level]);
            this.selectedPart?.GoToBookmark( bookmark, level + 1 );
        }

        /// <summary>
        /// Labels are collected from every part in order, visible or not.
        /// </summary>
        public void PopulateLabels(IList<IWizardLabel> labels)
        {
            foreach (var part in this.parts)
            {
                part.PopulateLabels(labels);
            }
        }
    }
}
