/*
 * A WPF control that runs a WizardSequence built from wizard processes: it shows the current page
 * in a panel and keeps the Next/Complete/Back/Cancel buttons and a row of step labels in line with
 * the sequence. Each PropertyChanged from the sequence redraws the page and, unless bookmarking is
 * switched off, pushes the current bookmark onto a history stack. Back pops that stack and jumps
 * to the new top. Button and label handlers send exceptions to HandleException, which shows an
 * error page or rethrows. Initialize supplies the real processes after construction.
 */
namespace PostSharp.HQ.Wizard
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;
    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.Sdk.User;

    [ThreadAffine]
    public partial class Wizard : UserControl, IWizardController
    {
        [Reference]
        private WizardSequence sequence;
        /// <summary>
        /// Visited bookmarks; the top is the page now shown, so Back needs at least two entries.
        /// </summary>
        [Reference] private readonly Stack<WizardBookmark> history;
        /// <summary>
        /// True while activating or going back, so that changes raised during those steps are not
        /// pushed onto history.
        /// </summary>
        private bool bookmarkingDisabled;
        [Child]
        private AdvisableCollection<LabelViewModel> labels;

        public bool DialogResult { get; private set; }

        public Wizard()
        {
            
            this.history = new Stack<WizardBookmark>();
            this.labels = new AdvisableCollection<LabelViewModel>();

            this.InitializeComponent();
            this.labelsPresenter.ItemsSource = this.labels;
            this.panel.SizeChanged += this.PanelOnSizeChanged;
            // Gives the field a non-null sequence before Initialize; no PropertyChanged handler is
            // attached to this one.
            this.sequence = new WizardSequence(this, null);
        }

        public void Initialize(IEnumerable<IWizardProcess> processes)
        {
            this.sequence = new WizardSequence(this, processes);
            this.sequence.PropertyChanged += this.OnPropertyChanged;
            // Activation runs with bookmarking off so that intermediate changes leave no history
            // entries.
            this.bookmarkingDisabled = true;
            this.sequence.OnActivated();
            this.bookmarkingDisabled = false;
            this.sequence.AssignBookmark(new WizardBookmark());
            // Called directly with bookmarking back on, so the fresh bookmark becomes the first
            // history entry and the first page is drawn.
            this.OnPropertyChanged(null,null);
            this.PopulateLabels();
        }

        private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (!this.bookmarkingDisabled)
            {
                // A bookmark is pushed only when it differs from the top, so repeated
                // notifications on one page (such as NextButtonEnabled toggling) add no
                // duplicates.
                if (this.history.Count == 0 || !this.sequence.CurrentBookmark.Equals(this.history.Peek()))
                {
                    this.history.Push(this.sequence.CurrentBookmark);
                }
            }

            if (this.sequence.IsFinal)
            {
                this.nextButton.Visibility = Visibility.Collapsed;
                this.completeButton.Visibility = Visibility.Visible;
                this.completeButton.IsEnabled = this.sequence.NextButtonEnabled;
            }
            else
            {
                this.nextButton.Visibility = Visibility.Visible;
                this.completeButton.Visibility = Visibility.Collapsed;
                this.nextButton.IsEnabled = this.sequence.NextButtonEnabled;
            }

            // Back also needs an entry below the current one to return to.
            this.backButton.IsEnabled = this.sequence.BackButtonEnabled && this.history.Count > 1;
            this.cancelButton.IsEnabled = this.sequence.CancelButtonEnabled;


            // The page is swapped in again on every notification, including ones that only change
            // button state.
            this.panel.Children.Clear();
            this.panel.Children.Add(this.sequence.Content);
            this.SetContentSize();

            this.caption.Content = this.sequence.Caption;

            this.sequence.Content.HorizontalAlignment = HorizontalAlignment.Stretch;
            this.sequence.Content.VerticalAlignment = VerticalAlignment.Stretch;

            this.SetActiveLabel();
            
        }


        private void PanelOnSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            this.SetContentSize();
        }

        private void SetContentSize()
        {
            // Sizing is repeated from PanelOnSizeChanged whenever the panel is resized.
            this.sequence.Content.Width = this.panel.ActualWidth;
            this.sequence.Content.Height = this.panel.ActualHeight;
        }




        private void nextButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.sequence.OnNext();
            }
            catch (Exception ex)
            {
                if (!this.HandleException(ex))
                {
                    throw;
                }
            }
        }

        private bool HandleException(Exception e)
        {
            // Exceptions meant for reporting are left to the caller, which rethrows them.
            if (ExceptionPackager.ShouldReportException(e))
                return false;
            // Other exceptions become an error page branched into the sequence, showing the
            // message, and count as handled.
            this.sequence.Branch(new PostSharp.HQ.Wizard.Progress.ErrorPage(this.sequence, new[] { e.Message } ));

            return true;
        }

        void IWizardController.Branch(params IWizardPart[] partObject)
        {
            // Branching is not supported on the top-level controller.
            throw new InvalidOperationException();
        }

        void IWizardController.GoToNextPage()
        {
            // Moving past the last part of the root sequence closes the window with a successful
            // result.
            this.Close(true);
        }

        public void Close(bool success)
        {
            this.DialogResult = success;
            Window.GetWindow(this).Close();
        }

        void IWizardController.OnLabelsChanged()
        {

            this.PopulateLabels();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.sequence.OnCancel();
            }
            catch (Exception ex)
            {
                if (!this.HandleException(ex))
                {
                    throw;
                }
            }
        }

        private void completeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Complete advances exactly like Next; the two differ only in which one is
                // visible.
                this.sequence.OnNext();
            }
            catch (Exception ex)
            {
                if (!this.HandleException(ex))
                {
                    throw;
                }
            }
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.history.Count <= 1)
                    return;

                // Pop the current page, then go to the one below it without re-pushing it.
                this.bookmarkingDisabled = true;
                this.history.Pop();
                this.sequence.GoToBookmark(this.history.Peek());
                this.bookmarkingDisabled = false;
            }
            catch (Exception ex)
            {
                if (!this.HandleException(ex))
                {
                    throw;
                }
            }
        }

        private void PopulateLabels()
        {
            var labelList = new List<IWizardLabel>();
            // Labels are rebuilt from scratch each time the sequence reports a change.
            this.sequence.PopulateLabels(labelList);

            this.labels.Clear();
            foreach (var wizardLabel in labelList)
            {
                var label = new LabelViewModel(wizardLabel);
                this.labels.Add(label);
            }
            this.SetActiveLabel();

        }

        /// <summary>
        /// Example: labels A, B (hidden), C with the current bookmark equal to B's. A compares
        /// below and is reachable if Back is allowed. B matches but is hidden, so A, the last
        /// visible label, becomes active. If the sequence is final, C is marked after-final.
        /// </summary>
        private void SetActiveLabel()
        {
            bool final = false;
            LabelViewModel lastConnectorLabel = null;
            foreach (var label in this.labels)
            {
                var compare = label.Label.Bookmark.CompareTo(this.sequence.CurrentBookmark);
                label.IsReacheable = compare < 0 && this.sequence.BackButtonEnabled;
                // The flag is read before this label's own match, so only labels after the
                // matching one are marked.
                label.IsAfterFinal = final;
                
                if (label.IsVisible)
                {
                    // Remembers the nearest visible label so that a hidden current step can
                    // highlight it instead.
                    lastConnectorLabel = label;
                }
                label.IsActive = false;
                
                if (compare == 0)
                {

                    if (label.IsVisible)
                    {
                        label.IsActive = true;
                    }
                    else if (lastConnectorLabel != null)
                    {
                        lastConnectorLabel.IsActive = true;
                    }

                    if (this.sequence.IsFinal)
                        final = true;
                }
        }

        }

        private void label_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The click comes from a Hyperlink whose DataContext is the label's view model.
                var label = (LabelViewModel)((System.Windows.Documents.Hyperlink)e.OriginalSource).DataContext;
                // Navigation here leaves bookmarking on, so the target is pushed onto history like
                // a forward move.
                if (label.IsEnabled && !ReferenceEquals(label.Label.Bookmark, this.sequence.CurrentBookmark))
                    this.sequence.GoToBookmark(label.Label.Bookmark);
            }
            catch (Exception ex)
            {
                if (!this.HandleException(ex))
                {
                    throw;
                }
            }
        }
    }
}
