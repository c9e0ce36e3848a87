/*
 * Hosts a multi-page wizard whose pages, captions, button states and side labels all come from a
 * WizardSequence, and mirrors them into the panel, buttons and a clickable label list. Each
 * PropertyChanged from the sequence refreshes the whole view and, unless suppressed, pushes the
 * sequence's current bookmark onto a history stack when it differs from the top entry. Back
 * discards the top entry and returns to the one beneath it. Exceptions from navigation either
 * propagate when ExceptionPackager says they should be reported, or become a branch to an error
 * page. Initialize must run after construction, since the constructor's sequence gets null
 * processes and no PropertyChanged handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Sdk.User;
using PostSharp.Settings.Wizard.Progress;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard
{
    [ThreadAffine]
    public partial class Wizard : UserControl, IWizardController
    {
        [Reference] private WizardSequence sequence;
        /// <summary>
        /// Top entry is the bookmark of the page on screen, so returning to an earlier page needs
        /// at least two entries.
        /// </summary>
        [Reference] private readonly Stack<WizardBookmark> history;
        /// <summary>
        /// While true, OnPropertyChanged still refreshes the view but records no bookmark; set
        /// during activation and Back navigation.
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
            // Gives sequence a value until Initialize replaces it; nothing listens to this
            // instance's PropertyChanged.
            this.sequence = new WizardSequence(this, null);
        }

        public void Initialize(IEnumerable<IWizardProcess> processes)
        {
            sequence = new WizardSequence(this, processes);
            sequence.PropertyChanged += this.OnPropertyChanged;
            // Activation runs with bookmarking off, so notifications raised inside OnActivated add
            // no history entries.
            this.bookmarkingDisabled = true;
            sequence.OnActivated();
            this.bookmarkingDisabled = false;
            sequence.AssignBookmark(new WizardBookmark());
            // Forces a refresh with no sender; history is empty here, so the bookmark assigned
            // just above becomes the first entry.
            OnPropertyChanged(null, null);
            this.PopulateLabels();
        }

        private void OnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            if (!this.bookmarkingDisabled)
            {
                // Repeated notifications for the same bookmark push it only once, so Back never
                // lands on the page already shown.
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

            // With a single history entry there is no earlier page, even if the sequence allows
            // Back.
            this.backButton.IsEnabled = this.sequence.BackButtonEnabled && (this.history.Count > 1);
            this.cancelButton.IsEnabled = this.sequence.CancelButtonEnabled;

            var content = this.sequence.Content;

            this.panel.Children.Clear();
            this.panel.Children.Add(content);
            this.SetContentSize();
            this.caption.Content = this.sequence.Caption;
            this.sequence.Content.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            this.sequence.Content.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;

            this.SetActiveLabel();

            // Queued at Background priority so focus moves only after the dispatcher has done
            // higher-priority work such as laying out the new content.
            this.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => this.FocusContent()));
        }

        private void FocusContent()
        {
            var moveFocusRequest = new TraversalRequest(FocusNavigationDirection.Next);
            panel.MoveFocus(moveFocusRequest);
        }

        private void PanelOnSizeChanged(object sender, SizeChangedEventArgs sizeChangedEventArgs)
        {
            this.SetContentSize();
        }

        private void SetContentSize()
        {
            // Content is sized to the panel's actual size here and again on every panel
            // SizeChanged.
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
                if (!HandleException(ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returning false makes the caller rethrow with "throw;", keeping the original stack
        /// trace; otherwise the error message is shown as a branched ErrorPage and the exception is
        /// swallowed.
        /// </summary>
        private bool HandleException(Exception e)
        {
            if (ExceptionPackager.ShouldReportException(e))
            {
                return false;
            }

            this.sequence.Branch(new ErrorPage(sequence, e.Message));
            return true;
        }


        [Dispatched]
        void IWizardController.Branch(params IWizardPart[] partObject)
        {
            // Branching through the controller interface is not supported by this control and
            // always throws.
            throw new InvalidOperationException();
        }

        [Dispatched]
        void IWizardController.GoToNextPage()
        {
            this.Close(true);
        }

        [Dispatched]
        public void Close(bool success)
        {
            this.DialogResult = success;
            // DialogResult is set before closing so code reading it after the window closes sees
            // the outcome.
            Window.GetWindow(this).Close();
        }

        [Dispatched]
        void IWizardController.OnLabelsChanged()
        {
            this.PopulateLabels();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                sequence.OnCancel();
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs the same OnNext as the Next button; only its visibility differs, chosen by IsFinal.
        /// </summary>
        private void completeButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                sequence.OnNext();
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                {
                    throw;
                }
            }
        }

        private void backButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.history.Count > 1)
                {
                    // Bookmarking stays off so notifications from GoToBookmark do not push the
                    // target again. Example: history A,B,C with C on top; C is popped and the
                    // sequence goes to B, which remains on top without being popped.
                    this.bookmarkingDisabled = true;

                    this.history.Pop(); // current bookmark - discard

                    this.sequence.GoToBookmark(this.history.Peek());
                    this.bookmarkingDisabled = false;
                }
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Rebuilds the label view models from scratch each time the sequence reports changed
        /// labels, then recomputes their states.
        /// </summary>
        private void PopulateLabels()
        {
            var list = new List<IWizardLabel>();
            sequence.PopulateLabels(list);


            this.labels.Clear();

        
            foreach (var iWizardLabel in list)
            {
                var label = new LabelViewModel(iWizardLabel);
                this.labels.Add(label);
            }

            this.SetActiveLabel();
        }

        /// <summary>
        /// Walks labels in order against the current bookmark: earlier labels are reachable when
        /// Back is allowed, the matching label becomes active, or the last visible label before it
        /// when it is hidden, and on a final page every later label is marked after-final. Example:
        /// visible A, hidden B, current B gives A active.
        /// </summary>
        private void SetActiveLabel()
        {
            bool isAftrerfinal = false;
            LabelViewModel lastvisible = null;
            foreach (var lvm in this.labels)
            {
                var comp = lvm.Label.Bookmark.CompareTo(this.sequence.CurrentBookmark);
                lvm.IsReacheable = comp < 0 && this.sequence.BackButtonEnabled;
                lvm.IsAfterFinal = isAftrerfinal;

                if (lvm.IsVisible)
                {
                    lastvisible = lvm;
                }

                lvm.IsActive = false;

                if (comp == 0)
                {
                    if (lvm.IsVisible)
                    {
                        lvm.IsActive = true;
                    }
                    else if (lastvisible != null)
                    {
                        lastvisible.IsActive = true;
                    }
                    if (this.sequence.IsFinal)
                    {
                        // all the following labels (if any) will shown as disabled
                        isAftrerfinal = true;
                    }
                }
            }
        }

        private void label_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each hyperlink's DataContext is the LabelViewModel it was generated for; clicks
                // on disabled labels or the current page do nothing.
                var lvm = (LabelViewModel)((Hyperlink)e.OriginalSource).DataContext;
                if (lvm.IsEnabled && lvm.Label.Bookmark != this.sequence.CurrentBookmark)
                {
                    this.sequence.GoToBookmark(lvm.Label.Bookmark);
                }
            }
            catch (Exception ex)
            {
                if (!HandleException(ex))
                {
                    throw;
                }
            }
        }
    }
}
