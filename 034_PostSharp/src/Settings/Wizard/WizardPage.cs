using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard
{
    [ThreadAffine]
    [NotifyPropertyChanged]
    public class WizardPage : UserControl, IWizardPart, IWizardLabel
    {
        private bool isLabelVisible = true;
        [Reference]
        private WizardBookmark bookmark;
        private IWizardController controller;

        protected WizardPage(IWizardController controller)
        {
            this.IsLabelVisible = true;
            this.IsLabelEnabled = true;
            this.NextButtonEnabled = true;
            this.BackButtonEnabled = true;
            this.CancelButtonEnabled = true;
            this.IsFinal = false;
            this.Background = WizardColors.ControlBrush;
            this.Width = 502;
            this.Height = 306;
            // A null controller yields a DesignTimeController. The page can still be constructed,
            // but any navigation throws NotSupportedException.
            this.Controller = controller ?? new DesignTimeController();
        }

        public string Caption { get; protected set; }

        public bool NextButtonEnabled { get; protected set; }
        
        public bool BackButtonEnabled { get; protected set; }
        
        public bool CancelButtonEnabled { get; protected set; }
        
        public bool IsFinal { get; protected set; }

        FrameworkElement IWizardPart.Content => this;

        [Reference]
        public IWizardController Controller
        {
            get { return this.controller; }
            set { this.controller = value; }
        }

        public virtual Task OnCancelAsync()
        {
            return this.Controller.CloseAsync(false);
        }

        public virtual async Task OnNextAsync()
        {
            await this.Controller.GoToNextPageAsync();
        }

        /// <summary>
        /// Marks the page active. If a UIElement holds keyboard focus, it asks that element to move
        /// focus to the first element in traversal order. The returned task is already complete.
        /// </summary>
        public virtual Task OnActivatedAsync()
        {
            this.IsPartActive = true;
            if (Keyboard.FocusedElement is UIElement element)
            {
                TraversalRequest request = new TraversalRequest(FocusNavigationDirection.First);
                element.MoveFocus(request);
            }

            return Task.CompletedTask;
        }

        public virtual Task OnInactivatedAsync()
        {
            this.IsPartActive = false;
            return Task.CompletedTask;
        }

        WizardBookmark IWizardPart.CurrentBookmark => this.bookmark;

        /// <summary>
        /// Stores the bookmark, which is then exposed through both IWizardPart.CurrentBookmark and
        /// IWizardLabel.Bookmark.
        /// </summary>
        public Task AssignBookmarkAsync(WizardBookmark bookmark)
        {
            this.bookmark = bookmark;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ignores both bookmark and level and completes immediately.
        /// </summary>
        Task IWizardPart.GoToBookmarkAsync(WizardBookmark bookmark, int level = 0)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Contributes exactly one label, the page itself.
        /// </summary>
        Task IWizardPart.PopulateLabelsAsync(IList<IWizardLabel> labels)
        {
            labels.Add( this );
            return Task.CompletedTask;
        }

        public bool IsPartActive { get; private set; }

        /// <summary>
        /// Always true here, and subclasses may override it.
        /// </summary>
        public virtual bool IsPartVisible { get { return true; }}

        public string Label { get; protected set; }

        public bool IsLabelVisible
        { 
            get
            {
                return isLabelVisible; 
                
            }
            // Every assignment calls OnLabelsChangedAsync once a controller exists, even when the
            // value is unchanged.
            protected set 
            {
                this.isLabelVisible = value;
                if (Controller != null)
                {
                    this.Controller.OnLabelsChangedAsync();
                }

            }
        }

        public bool IsLabelEnabled { get; protected set; }

        WizardBookmark IWizardLabel.Bookmark { get { return this.bookmark; } }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local before the null check, so the event is raised on
            // the same handler that was tested.
            var eventHandler = this.PropertyChanged;
            if (eventHandler != null)
            {
                eventHandler(this, new PropertyChangedEventArgs(propertyName));
            }

        }

        [ThreadAffine]
        private class DesignTimeController : IWizardController
        {
            public Task BranchAsync(params IWizardPart[] parts)
            {
                throw new NotSupportedException();
            }

            public Task GoToNextPageAsync()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Delegates to GoToNextPageAsync, so it also throws NotSupportedException.
            /// </summary>
            public Task EndSequenceAsync()
            {
                return this.GoToNextPageAsync();
            }

            public Task CloseAsync(bool success)
            {
                throw new NotSupportedException();
            }

            public Task OnLabelsChangedAsync()
            {
                throw new NotSupportedException();
            }
        }
    }
}
