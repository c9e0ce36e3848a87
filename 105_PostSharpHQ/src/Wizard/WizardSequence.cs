/*
 * Holds an ordered list of wizard parts and is itself a part, so sequences can nest. Navigation,
 * button state, caption and content are all forwarded to whichever part is currently selected.
 * Parts come either from processes, each wrapped in its own nested sequence, or from Branch, and a
 * dictionary records each part's position. Selecting a part deactivates the old one, activates the
 * new one and relays its property changes. When no later visible part remains, moving forward is
 * handed to the parent controller. Bookmarks are built from the sequence's own bookmark plus each
 * part's index, so GoToBookmark can descend level by level.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Wizard
{
    [ThreadAffine]
    internal class WizardSequence : IWizardController, IWizardPart
    {
        [Child( ItemsRelationship = RelationshipKind.Child )]
        AdvisableCollection<IWizardPart> parts = new AdvisableCollection<IWizardPart>();

        [Child]
        AdvisableDictionary<IWizardPart, int> pageToIndexDictionary = new AdvisableDictionary<IWizardPart, int>();

        /// <summary>
        /// A value of -1 means nothing is selected yet: GoToNextPage then starts scanning at index
        /// 0, and OnActivated uses it to trigger the first selection.
        /// </summary>
        int selectedPageIndex = -1;

        [Reference]
        IWizardPart selectedPart;

        [Reference]
        public IWizardController Controller { get; set; }

        public WizardSequence( [Required] IWizardController controller )
        {
            this.Controller = controller;
        }

        public WizardSequence( [Required] IWizardController controller, IEnumerable<IWizardProcess> processes )
            : this( controller )
        {
            if ( processes != null )
            {
                foreach ( IWizardProcess process in processes )
                {
                    this.AppendProcess( process );
                }
            }
        }

        /// <summary>
        /// The nested sequence takes this sequence as its controller, so when its parts run out,
        /// its GoToNextPage falls through to this one. It is appended as a single part.
        /// </summary>
        void AppendProcess( IWizardProcess process )
        {
            WizardSequence parent = new WizardSequence(this);
            parent.AppendParts( process.GetParts(parent) );
            this.AppendParts(parent);
        }

        void AppendParts( params IWizardPart[] parts )
        {
            // New indices continue after the existing parts. For example, with 3 parts already
            // present, adding 2 gives them indices 3 and 4.
            int offset = this.parts.Count;
            this.parts.AddRange( parts );

            for (int i = 0; i < parts.Length; i++)
            {
                this.pageToIndexDictionary.Add( parts[i], offset + i );

                // Without a sequence bookmark, no child bookmark is made here; AssignBookmark
                // assigns one to every part later.
                if (this.sequenceBookmark != null)
                {
                    parts[i].AssignBookmark( new WizardBookmark( this.sequenceBookmark, offset + i ) );
                }
            }
        }

        public void Branch( params IWizardPart[] parts)
        {
            // Remove all items accessible with this.Next.
            int removedItems = this.parts.Count - this.selectedPageIndex - 1;
            // With 5 parts and index 1 selected, 3 items are removed (indices 2 to 4). With
            // nothing selected (-1), every part is removed. Dictionary entries are dropped first
            // because the loop reads them from parts.
            if ( removedItems > 0 )
            {
                for ( int i = this.selectedPageIndex + 1; i < this.parts.Count; i++ )
                {
                    this.pageToIndexDictionary.Remove( this.parts[i] );
                }

                this.parts.RemoveRange( this.selectedPageIndex + 1, removedItems );
            }

            // Add the new collection.
            foreach ( IWizardPart page in parts )
            {
                // The check runs after truncation, so a part that was just cut off can be added
                // again, while one still before the cursor throws.
                if (this.pageToIndexDictionary.ContainsKey(page))
                {
                    throw new InvalidOperationException( "The sequence already contains this part." );
                }

                int index = this.parts.Count;
                this.parts.Add( page );
                this.pageToIndexDictionary.Add(page, index );

                if (this.sequenceBookmark != null)
                {
                    page.AssignBookmark( new WizardBookmark( this.sequenceBookmark, index ) );
                }
            }


            // Move to next page.
            this.GoToNextPage();
            // The remaining parts have changed, so the labels built from them must be refreshed.
            this.Controller.OnLabelsChanged();
        }


        /// <summary>
        /// The old part is unsubscribed before the switch so its later changes are not relayed. A
        /// null property name tells listeners that every property may have changed.
        /// </summary>
        void SelectPage( int pageIndex )
        {
            if ( this.selectedPart != null )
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

        void OnSelectedPartPropertyChanged( object sender, PropertyChangedEventArgs e )
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged( this, e );
            }
        }

        /// <summary>
        /// Invisible parts are skipped, including nested sequences with no parts. When nothing
        /// visible follows, the parent controller advances instead.
        /// </summary>
        public void GoToNextPage()
        {
             for ( int i = this.selectedPageIndex + 1; i < parts.Count; i++ )
             {
                if ( parts[i].IsPartVisible )
                {
                    this.SelectPage( i );
                    return;
                }
             }

            this.Controller.GoToNextPage();
        }

        /// <summary>
        /// This forwards to the parent, so a close request from a deeply nested part reaches the
        /// top-level controller.
        /// </summary>
        void IWizardController.Close( bool success )
        {
            this.Controller.Close( success );
        }

        public event PropertyChangedEventHandler PropertyChanged;

        void IWizardController.OnLabelsChanged()
        {
            this.Controller.OnLabelsChanged();
        }

        protected void OnPropertyChanged( string propertyName )
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }

        #region IWizardPage Members

        public string Caption
        {
            get
            {
                if (this.selectedPart == null)
                {
                    return null;
                }
                else
                {
                    return this.selectedPart.Caption;
                }
            }
        }

        public bool NextButtonEnabled
        {
            get
            {
                // With no selection, the buttons default to enabled; IsFinal below defaults to
                // false.
                return this.selectedPart == null || this.selectedPart.NextButtonEnabled;
            }
        }

        public bool BackButtonEnabled
        {
            get
            {
                return this.selectedPart == null || this.selectedPart.BackButtonEnabled;
            }
        }

        public bool CancelButtonEnabled
        {
            get
            {
                return this.selectedPart == null || this.selectedPart.CancelButtonEnabled;
            }
        }

        public bool IsFinal
        {
            get
            {
                return this.selectedPart != null && this.selectedPart.IsFinal;
            }
        }

        public FrameworkElement Content
        {
            get
            {
                if (this.selectedPart == null)
                {
                    return null;
                }
                else
                {
                    return (FrameworkElement) this.selectedPart.Content;
                }
            }
        }

        public void OnCancel()
        {
            if (this.selectedPart != null)
            {
                this.selectedPart.OnCancel();
            }
        }

        public void OnNext()
        {
            if (this.selectedPart != null)
            {
                this.selectedPart.OnNext();
            }
        }

        /// <summary>
        /// On the first activation this selects the first visible part, and a nested sequence does
        /// the same when SelectPage activates it. Later activations only reactivate the current
        /// part.
        /// </summary>
        public void OnActivated()
        {
            if (this.selectedPageIndex == -1)
            {
                this.GoToNextPage();
            }
            else if (this.selectedPart != null)
            {
                this.selectedPart.OnActivated();
            }
        }

        public void OnInactivated()
        {
            if (this.selectedPart != null)
            {
                this.selectedPart.OnInactivated();
            }
        }

        [Reference]
        WizardBookmark sequenceBookmark;

        public WizardBookmark CurrentBookmark
        {
            // This returns the bookmark of the deepest selected part, falling back to the
            // sequence's own bookmark when nothing is selected.
            get { return this.selectedPart != null ? this.selectedPart.CurrentBookmark : this.sequenceBookmark; }
        }

        /// <summary>
        /// Each child bookmark extends this one with the child's index, and nested sequences pass
        /// that on to their own parts.
        /// </summary>
        public void AssignBookmark( WizardBookmark bookmark )
        {
            this.sequenceBookmark = bookmark;

            for ( int i = 0; i < parts.Count; i++ )
            {
                parts[i].AssignBookmark( new WizardBookmark( this.sequenceBookmark, i ) );

            }
        }

        /// <summary>
        /// bookmark[level] is the index at this nesting depth, and the selected child reads the
        /// next level. For a bookmark holding 2 then 0, the outer sequence selects part 2 and that
        /// nested sequence selects its part 0.
        /// </summary>
        public void GoToBookmark( WizardBookmark bookmark, int level = 0 )
        {
            this.SelectPage( bookmark[level] );

            if (this.selectedPart != null)
            {
                this.selectedPart.GoToBookmark( bookmark, level + 1 );
            }
        }

        public void PopulateLabels( IList<IWizardLabel> labels )
        {
            // Labels are gathered from every part, not just the selected or visible ones.
            foreach ( IWizardPart page in this.parts )
            {
                page.PopulateLabels( labels );
            }
        }

        #endregion

        #region IWizardPart Members

        bool IWizardPart.IsPartVisible
        {
            // An empty sequence reports itself invisible, so a parent's GoToNextPage skips it.
            get { return this.parts.Count > 0; }
        }
        #endregion
    }
}
