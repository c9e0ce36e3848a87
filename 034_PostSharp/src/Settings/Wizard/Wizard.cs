/*
 * Hosts a wizard UI that hands page logic to a WizardSequence and mirrors its state into the
 * buttons, a content panel, a caption and a list of step labels. InitializeAsync builds the
 * sequence from the given processes, subscribes to its PropertyChanged, activates it, assigns a
 * starting bookmark, then does one refresh and fills the labels. Each PropertyChanged pushes the
 * current bookmark onto a history stack unless recording is suppressed, and the Back button walks
 * that stack. The bookmarkingDisabled flag and the history are shared with the click handlers in
 * the other part of the class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard
{
    [ThreadAffine]
    public partial class Wizard : UserControl, IWizardController
    {
        /// <summary>
        /// The constructor creates a provisional sequence so members that read it before
        /// InitializeAsync don't meet null; InitializeAsync replaces it.
        /// </summary>
        [Reference] private WizardSequence sequence;

        /// <summary>
        /// Set by CloseAsync just before the window closes.
        /// </summary>
        public bool DialogResult { get; private set; }

        /// <summary>
        /// Bookmarks of visited pages, most recent on top; Back pops the top and returns to the
        /// entry beneath.
        /// </summary>
        [Reference] private readonly Stack<WizardBookmark> history;
        /// <summary>
        /// While true, OnPropertyChanged still refreshes the UI but records no history.
        /// </summary>
        private bool bookmarkingDisabled;
        /// <summary>
        /// Bound to labelsPresenter, so rebuilding this collection redraws the step list.
        /// </summary>
        [Child] private AdvisableCollection<LabelViewModel> labels = new AdvisableCollection<LabelViewModel>();

        public Wizard()
        {
            this.history = new Stack<WizardBookmark>();
            this.InitializeComponent();

            this.labelsPresenter.ItemsSource = this.labels;
            this.panel.SizeChanged += this.PanelOnSizeChanged;

            this.sequence = new WizardSequence( this );
        }
          
        public async Task InitializeAsync( IEnumerable<IWizardProcess> processes )
        {
            // The PropertyChanged subscription below applies only to this new instance.
            this.sequence = new WizardSequence( this );
            await this.sequence.AppendProcessesAsync( processes );
            sequence.PropertyChanged += this.OnPropertyChanged;
            // Activation happens before the first bookmark is assigned, so its notifications must
            // not be recorded.
            this.bookmarkingDisabled = true;
            await sequence.OnActivatedAsync();
            this.bookmarkingDisabled = false;
            await sequence.AssignBookmarkAsync( new WizardBookmark() );
            // Forced refresh; it records the initial bookmark unless assigning it already raised a
            // change that pushed it.
            this.OnPropertyChanged( null, null );
            await this.PopulateLabelsAsync();
        }

        private void OnPropertyChanged( object sender, PropertyChangedEventArgs propertyChangedEventArgs )
        {
            if ( !this.bookmarkingDisabled )
            {
                // Skips the push when the bookmark equals the top entry, so repeated notifications
                // for one page add no duplicates.
                if ( history.Count == 0 || !sequence.CurrentBookmark.Equals( history.Peek() ) )
                {
                    history.Push( sequence.CurrentBookmark );
                }
            }

            if ( sequence.IsFinal )
            {
                this.nextButton.Visibility = Visibility.Hidden;
                this.completeButton.Visibility = Visibility.Visible;
                this.completeButton.IsEnabled = this.sequence.NextButtonEnabled;
            }
            else
            {
                this.nextButton.Visibility = Visibility.Visible;
                this.completeButton.Visibility = Visibility.Hidden;
                this.nextButton.IsEnabled = this.sequence.NextButtonEnabled;
            }

            // Back needs at least two entries: the current page and one to return to.
            this.backButton.IsEnabled = sequence.BackButtonEnabled && history.Count > 1;
            this.cancelButton.IsEnabled = sequence.CancelButtonEnabled;

            FrameworkElement child = this.sequence.Content;
            // Replaces the panel's content with the sequence's current page, then sizes it to the
            // panel.
            this.panel.Children.Clear();
            this.panel.Children.Add( child );
            this.SetContentSize();
            this.caption.Content = this.sequence.Caption;

            this.sequence.Content.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.sequence.Content.VerticalAlignment = VerticalAlignment.Stretch;

            this.SetActiveLabel();

            // Queued at Background priority so the new content is in place before focus moves into
            // it.
            this.Dispatcher.BeginInvoke( DispatcherPriority.Background, (Action) (() => FocusContent()) );
        }

        private void FocusContent()
        {
            TraversalRequest request = new TraversalRequest( FocusNavigationDirection.Next );
            this.panel.MoveFocus( request );
        }

        /// <summary>
        /// Keeps the page content the same size as the panel when the panel resizes.
        /// </summary>
        private void PanelOnSizeChanged( object sender, SizeChangedEventArgs sizeChangedEventArgs )
        {
            this.SetContentSize();
        }

        private void SetContentSize()
        {
            sequence.Content.Width = this.panel.ActualWidth;
            sequence.Content.Height = this.panel.ActualHeight;
        }
    }
}
