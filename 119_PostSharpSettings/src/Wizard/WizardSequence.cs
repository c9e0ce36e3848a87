/*
 * Keeps an ordered list of wizard parts (pages or nested sequences) and tracks which one is
 * selected. It acts as a part to its parent and as a controller to its children. Processes are
 * expanded into child sequences and appended. BranchAsync replaces everything after the current
 * page. Navigation walks forward to the next visible part and hands control to the parent
 * controller when none remain. Bookmarks are hierarchical: each part gets one built from this
 * sequence's bookmark plus its index, and GoToBookmarkAsync descends one level per nested
 * sequence.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace PostSharp.Settings.Wizard
{
    [ThreadAffine]
    internal class WizardSequence : IWizardController, IDispatcherObject, IWizardPart, INotifyPropertyChanged
    {
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableCollection<IWizardPart> parts = new AdvisableCollection<IWizardPart>();
        /// <summary>
        /// -1 means nothing is selected yet; GoToNextPageAsync scans from this index + 1, so -1
        /// starts the scan at part 0.
        /// </summary>
        private int selectedPageIndex = -1;

        [Reference] private IWizardPart selectedPart;

        /// <summary>
        /// Gets or sets the controller of the current model.
        /// </summary>
        [Reference]
        public IWizardController Controller { get; set; }

        /// <summary>
        /// Maps each part to its position in parts and must stay in step with that list;
        /// BranchAsync uses it to reject duplicate parts.
        /// </summary>
        [Child]
        private AdvisableDictionary<IWizardPart, int> pageToIndexDictionary = new AdvisableDictionary<IWizardPart, int>();

        /// <summary>
        /// Null until the parent assigns one; while null, appended parts get no bookmark until
        /// AssignBookmarkAsync numbers them all.
        /// </summary>
        [Reference] private WizardBookmark sequenceBookmark;

        public WizardSequence( [Required] IWizardController controller )
        {
            this.Controller = controller;
        }

        public async Task AppendProcessesAsync( System.Collections.Generic.IEnumerable<IWizardProcess> processes )
        {
            if (processes != null)
            {
                foreach (var process in processes)
                {
                    await this.AppendProcessAsync( process );
                }
            }
        }

        private async Task AppendProcessAsync( IWizardProcess process )
        {
            // The child uses this sequence as its controller, so running past its last page falls
            // back to this sequence's GoToNextPageAsync.
            var childSequence = new WizardSequence( this );
            var parts = await process.GetPartsAsync( childSequence );
            await childSequence.AppendPartsAsync( parts );
            await this.AppendPartsAsync( childSequence );
        }

        private async Task AppendPartsAsync( params IWizardPart[] parts )
        {
            // New parts continue the existing numbering: with 3 parts present, appending 2 gives
            // them indexes 3 and 4.
            var offset = this.parts.Count;
            this.parts.AddRange( parts );

            for (var i = 0; i < parts.Length; i++)
            {
                this.pageToIndexDictionary.Add( parts[i], offset + i );

                if (this.sequenceBookmark != null)
                {
                    await parts[i].AssignBookmarkAsync( new WizardBookmark( this.sequenceBookmark, offset + i ) );
                }
            }
        }

        [Dispatched]
        public async Task BranchAsync( params IWizardPart[] parts )
        {
            // Number of parts after the selected one. With 5 parts and index 1 selected this is 3,
            // so parts 2 to 4 are dropped; with nothing selected (-1) every part is dropped.
            var index = this.parts.Count - this.selectedPageIndex - 1;

            if (index > 0)
            {
                for (var i = this.selectedPageIndex + 1; i < this.parts.Count; i++)
                {
                    this.pageToIndexDictionary.Remove( this.parts[i] );
                }

                this.parts.RemoveRange( this.selectedPageIndex + 1, index );
            }

            foreach (var part in parts)
            {
                // Rejects a part kept before the truncation point or added earlier in this loop;
                // parts already appended in this call stay in place when it throws.
                if (this.pageToIndexDictionary.ContainsKey( part ))
                {
                    throw new InvalidOperationException( "The sequence already contains this part." );
                }

                var partIndex = this.parts.Count;
                this.parts.Add( part );
                this.pageToIndexDictionary.Add( part, partIndex );

                if (this.sequenceBookmark != null)
                {
                    await part.AssignBookmarkAsync( new WizardBookmark( this.sequenceBookmark, partIndex ) );
                }
            }

            // Moves to the first visible new part, or on to the parent when none is visible.
            await this.GoToNextPageAsync();
            await this.Controller.OnLabelsChangedAsync();
        }

        private async Task SelectPageAsync( int pageIndex )
        {
            if (this.selectedPart != null)
            {
                // The old part is deactivated and unsubscribed first so it stops forwarding change
                // events.
                await this.selectedPart.OnInactivatedAsync();
                this.selectedPart.PropertyChanged -= this.OnSelectedPartPropertyChanged;
            }

            this.selectedPageIndex = pageIndex;
            this.selectedPart = this.parts[pageIndex];

            await this.selectedPart.OnActivatedAsync();

            // A null name reports that all properties changed, since Caption, Content and the
            // button states all come from the selected part.
            this.OnPropertyChanged( null );

            this.selectedPart.PropertyChanged += this.OnSelectedPartPropertyChanged;
        }

        private void OnSelectedPartPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            this.PropertyChanged?.Invoke( this, e );
        }

        /// <summary>
        /// Causes the wizard to move to the next page.
        /// </summary>
        [Dispatched]
        public async Task GoToNextPageAsync()
        {
            // Invisible parts are skipped; a nested sequence counts as visible only when it has
            // parts.
            for (var pageIndex = this.selectedPageIndex + 1; pageIndex < this.parts.Count; pageIndex++)
            {
                if (this.parts[pageIndex].IsPartVisible)
                {
                    await this.SelectPageAsync( pageIndex );
                    return;
                }
            }

            // No later visible part remains, so the parent controller decides what comes next.
            await this.Controller.GoToNextPageAsync();
        }

        [Dispatched]
        public async Task EndSequenceAsync()
        {
            // Hands control to the parent even if parts remain after the current one.
            await this.Controller.GoToNextPageAsync();
        }

        [Dispatched]
        async Task IWizardController.CloseAsync( bool success )
        {
            await this.Controller.CloseAsync( success );
        }

        [Dispatched]
        async Task IWizardController.OnLabelsChangedAsync()
        {
            await this.Controller.OnLabelsChangedAsync();
        }

        #region IWizardPart Members

        public string Caption => this.selectedPart?.Caption;

        /// <summary>
        /// With no selected part, the buttons default to enabled and IsFinal to false.
        /// </summary>
        public bool NextButtonEnabled => this.selectedPart?.NextButtonEnabled ?? true;

        public bool BackButtonEnabled => this.selectedPart?.BackButtonEnabled ?? true;

        public bool CancelButtonEnabled => this.selectedPart?.CancelButtonEnabled ?? true;
        
        public bool IsFinal => this.selectedPart?.IsFinal ?? false;

        bool IWizardPart.IsPartVisible => this.parts.Count > 0;

        public FrameworkElement Content => this.selectedPart?.Content;

        public async Task OnCancelAsync()
        {
            if (this.selectedPart != null)
            {
                await this.selectedPart.OnCancelAsync();
            }
        }

        public async Task OnNextAsync()
        {
            if (this.selectedPart != null)
            {
                await this.selectedPart.OnNextAsync();
            }
        }

        public async Task OnActivatedAsync()
        {
            // First activation starts at the first visible part; later ones reactivate the part
            // already selected.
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

        /// <summary>
        /// Nested sequences delegate downward, so this yields the bookmark of the deepest selected
        /// part.
        /// </summary>
        public WizardBookmark CurrentBookmark => this.selectedPart != null ? this.selectedPart.CurrentBookmark : this.sequenceBookmark;

        public async Task AssignBookmarkAsync( WizardBookmark bookmark )
        {
            this.sequenceBookmark = bookmark;
            
            // Renumbers every part under the new bookmark; nested sequences recurse through their
            // own AssignBookmarkAsync.
            for ( int i = 0; i < this.parts.Count; i++ )
            {
                await this.parts[i].AssignBookmarkAsync( new WizardBookmark( this.sequenceBookmark, i ) );
            }
        }

        public async Task GoToBookmarkAsync( WizardBookmark bookmark, int level = 0 )
        {
            // bookmark[level] is this sequence's index, and the next level goes to the selected
            // part: level 0 = 2 and level 1 = 0 select part 2 here, then its part 0.
            await this.SelectPageAsync( bookmark[level] );
            if (this.selectedPart != null)
            {
                await this.selectedPart.GoToBookmarkAsync( bookmark, level + 1 );
            }
        }
        
        public async Task PopulateLabelsAsync( System.Collections.Generic.IList<IWizardLabel> labels )
        {
            // Every part contributes labels, selected or not.
            foreach (var part in this.parts)
            {
                await part.PopulateLabelsAsync( labels );
            }
        }

        #endregion

        /// <summary>
        /// The WPF dispatcher onto which the [Dispatched] members of this thread-affine object are
        /// marshalled.
        /// </summary>
        IDispatcher IDispatcherObject.Dispatcher => SettingsUIHooks.GetWpfDispatcher();

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged( string propertyName )
        {
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }

        #endregion
    }
}
