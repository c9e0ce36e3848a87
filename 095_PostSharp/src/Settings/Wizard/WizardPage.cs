/*
 * Implements one wizard page as a WPF user control that is also its own content and its own label,
 * and that passes Next and Cancel on to an IWizardController. The controller calls the explicit
 * IWizardPart members to activate or deactivate the page; these set IsPartActive and then run the
 * overridable hooks. Subclasses set the caption, label and button flags through protected setters,
 * and a change to label visibility is reported to the controller. The bookmark given to
 * AssignBookmark is returned both as the part's current bookmark and as the label's bookmark. If
 * no controller is supplied, a nested controller is used whose every method throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public class WizardPage : UserControl, IWizardPart, INotifyPropertyChanged, IWizardLabel
    {
        private bool isLabelVisible = true;

        [Reference]
        private WizardBookmark bookmark;

        protected WizardPage(IWizardController controller)
        {
            IsLabelVisible = true;
            IsLabelEnabled = true;
            NextButtonEnabled = true;
            BackButtonEnabled = true;
            CancelButtonEnabled = true;
            IsFinal = false;
            this.Background = new SolidColorBrush(Color.FromRgb(240, 240, 240));
            this.Width = 502;
            this.Height = 306;
            // Controller is assigned last, so the IsLabelVisible setter above still sees it as
            // null and does not call OnLabelsChanged while the page is being built.
            Controller = controller ?? new DesignTimeController();
        }

        public string Caption { get; protected set; }

        public bool NextButtonEnabled { get; protected set; }

        public bool BackButtonEnabled { get; protected set; }

        public bool CancelButtonEnabled { get; protected set; }

        public bool IsFinal { get; protected set; }

        FrameworkElement IWizardPart.Content
        {
            get { return this; }
        }

        [Reference]
        public IWizardController Controller { get; set; }

        public virtual void OnCancel()
        {
            // Passing false closes the wizard as unsuccessful.
            Controller.Close(false);
        }

        public virtual void OnNext()
        {
            Controller.GoToNextPage();
        }

        public virtual void OnActivated()
        {
        }

        public virtual void OnInactivated()
        {
        }

        void IWizardPart.OnActivated()
        {
            IsPartActive = true;
            OnActivated();

            // Focus moves only when some element already has keyboard focus; that element is asked
            // to move focus to the first element in tab order.
            UIElement focusedElement = Keyboard.FocusedElement as UIElement;
            if (focusedElement != null)
            {
                TraversalRequest request = new TraversalRequest(FocusNavigationDirection.First);
                focusedElement.MoveFocus(request);
            }
        }

        void IWizardPart.OnInactivated()
        {
            IsPartActive = false;
            OnInactivated();
        }

        WizardBookmark IWizardPart.CurrentBookmark
        {
            get { return bookmark; }
        }

        public void AssignBookmark(WizardBookmark bookmark)
        {
            this.bookmark = bookmark;
        }

        void IWizardPart.GoToBookmark(WizardBookmark bookmark, int level)
        {
        }

        void IWizardPart.PopulateLabels(IList<IWizardLabel> labels)
        {
            // Each page adds exactly one label, itself.
            labels.Add(this);
        }

        public bool IsPartActive { get; private set; }

        public virtual bool IsPartVisible
        {
            get { return true; }
        }

        public string Label { get; protected set; }

        public bool IsLabelVisible
        {
            get { return isLabelVisible; }
            protected set
            {
                isLabelVisible = value;
                // After construction Controller is never null, so a page built without a
                // controller throws NotSupportedException here whenever a subclass sets
                // IsLabelVisible.
                if (Controller != null)
                {
                    Controller.OnLabelsChanged();
                }
            }
        }

        public bool IsLabelEnabled { get; protected set; }

        WizardBookmark IWizardLabel.Bookmark
        {
            get { return bookmark; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so a handler removed between the null check
            // and the call does not cause a null dereference.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        [ThreadAffine]
        private class DesignTimeController : IWizardController
        {
            public void Branch(params IWizardPart[] parts)
            {
                throw new NotSupportedException();
            }

            public void GoToNextPage()
            {
                throw new NotSupportedException();
            }

            public void Close(bool success)
            {
                throw new NotSupportedException();
            }

            public void OnLabelsChanged()
            {
                throw new NotSupportedException();
            }
        }
    }
}
