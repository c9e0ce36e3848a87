/*
 * Serves as a WPF user control base for one wizard page. It holds the caption, button states and
 * label data that an IWizardController reads, and passes Next and Cancel on to that controller.
 * Each page is both a wizard part and its own single label: it adds itself in PopulateLabelsAsync
 * and exposes whatever bookmark was stored by AssignBookmarkAsync. Activation marks the page
 * active and moves keyboard focus to the first element, and deactivation clears the flag. When no
 * controller is given, a private controller is used instead, and most of its methods throw
 * NotSupportedException.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings.Wizard
{
    [NotifyPropertyChanged, ThreadAffine]
    public partial class WizardPage : UserControl, IWizardPart, IWizardLabel, IDispatcherObject
    {
        private bool isLabelVisible = true;

        [Reference]
        private WizardBookmark bookmark;

        public string Caption
        {
            get;
            protected set;
        }

        public virtual bool NextButtonEnabled
        {
            get;
            protected set;
        }

        public bool BackButtonEnabled
        {
            get;
            protected set;
        }

        public bool CancelButtonEnabled
        {
            get;
            protected set;
        }

        public bool IsFinal
        {
            get;
            protected set;
        }

        FrameworkElement IWizardPart.Content
        {
            get
            {
                // The page itself is the element the wizard displays, so no separate content
                // object exists.
                return this;
            }
        }

        [Reference]
        public IWizardController Controller
        {
            get;
            set;
        }

        protected WizardPage( IWizardController controller )
        {
            // Controller is still null at this point, so the IsLabelVisible setter skips its
            // notification. If Controller were assigned first, the fallback controller's
            // OnLabelsChangedAsync would throw during construction.
            this.IsLabelVisible = true;
            this.IsLabelEnabled = true;
            this.NextButtonEnabled = true;
            this.BackButtonEnabled = true;
            this.CancelButtonEnabled = true;

            this.IsFinal = false;
            this.Background = WizardColors.ControlBrush;
            this.Width = 502;
            this.Height = 375;
            // A null controller, for example when constructed by a designer, is replaced so
            // Controller is never null after construction.
            this.Controller = controller ?? new DesignTimeController();
        }

        
        public virtual Task OnCancelAsync()
        {
            // Passing false closes the wizard as unsuccessful.
            return this.Controller.CloseAsync( false );
        }

        public virtual async Task OnNextAsync()
        {
            await this.Controller.GoToNextPageAsync();
        }

        
        public virtual Task OnActivatedAsync()
        {
            this.IsPartActive = true;

            // Focus is moved only when the currently focused element is a UIElement. It goes from
            // that element to the first element in traversal order, and nothing happens if nothing
            // has keyboard focus.
            if ( Keyboard.FocusedElement is UIElement focusedElement )
            {
                TraversalRequest request = new TraversalRequest( FocusNavigationDirection.First );
                focusedElement.MoveFocus( request );
            }

            return Task.CompletedTask;
        }

        public virtual Task OnInactivatedAsync()
        {
            this.IsPartActive = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns null until AssignBookmarkAsync has stored a bookmark. The label view at the
        /// Bookmark property below returns this same field.
        /// </summary>
        WizardBookmark IWizardPart.CurrentBookmark => this.bookmark;

        public Task AssignBookmarkAsync( WizardBookmark bookmark )
        {
            this.bookmark = bookmark;

            return Task.CompletedTask;
        }

        Task IWizardPart.GoToBookmarkAsync( WizardBookmark bookmark, int level = 0 )
        {
            // A single page has no inner positions, so there is nothing to navigate to and level
            // is ignored.
            return Task.CompletedTask;
        }

        Task IWizardPart.PopulateLabelsAsync( System.Collections.Generic.IList<IWizardLabel> labels )
        {
            // Each page contributes exactly one label, namely itself.
            labels.Add( this );

            return Task.CompletedTask;
        }

        public bool IsPartActive { get; private set; }

        public virtual bool IsPartVisible => true;

        public string Label { get; protected set; }

        public bool IsLabelVisible
        {
            get => this.isLabelVisible;
            protected set
            {
                this.isLabelVisible = value;
                // Tells the controller that label visibility changed so it can refresh the label
                // list.
                if ( this.Controller != null ) this.Controller.OnLabelsChangedAsync();
            }
        }

        public bool IsLabelEnabled { get; protected set; }

        WizardBookmark IWizardLabel.Bookmark => this.bookmark;

        /// <summary>
        /// Gets the dispatcher with which the current object is associated.
        /// </summary>
        [SafeForDependencyAnalysis]
        IDispatcher IDispatcherObject.Dispatcher => SettingsUIHooks.GetWpfDispatcher();

        /// <summary>
        /// Used when no real controller is supplied. It supports no navigation or closing.
        /// </summary>
        [ThreadAffine]
        private class DesignTimeController : IWizardController, IDispatcherObject
        {
            public Task BranchAsync( params IWizardPart[] parts )
            {
                throw new NotSupportedException();
            }

            public Task GoToNextPageAsync()
            {
                throw new NotSupportedException();
            }

            public Task EndSequenceAsync()
            {
                // Delegates to GoToNextPageAsync, so it throws as well.
                return this.GoToNextPageAsync();
            }

            public Task CloseAsync( bool success )
            {
                throw new NotSupportedException();
            }

            public Task OnLabelsChangedAsync()
            {
                throw new NotSupportedException();
            }

            IDispatcher IDispatcherObject.Dispatcher => SettingsUIHooks.GetWpfDispatcher();
        }
    }
}
