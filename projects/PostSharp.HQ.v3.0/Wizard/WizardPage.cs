using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.HQ.Wizard
{
    // The base of the pages of the synchronous wizard of the 3.x line (its XAML pages derive from it under this
    // namespace). No part declares it: written from its callers (the pages, WizardSequence, Wizard). A page is one
    // part of its sequence and one label of the step list.
    public class WizardPage : UserControl, IWizardPart, IWizardLabel
    {
        private string caption;
        private string label;
        private bool nextButtonEnabled = true;
        private bool backButtonEnabled = true;
        private bool cancelButtonEnabled = true;
        private WizardBookmark bookmark;

        public WizardPage()
        {
        }

        public WizardPage( IWizardController controller )
            : this( controller, false )
        {
        }

        public WizardPage( IWizardController controller, bool isFinal )
        {
            this.Controller = controller;
            this.IsFinal = isFinal;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IWizardController Controller { get; protected set; }

        public bool IsFinal { get; protected set; }

        public string Caption
        {
            get { return this.caption; }
            set
            {
                this.caption = value;
                this.OnPropertyChanged( nameof(this.Caption) );
            }
        }

        public string Label
        {
            get { return this.label; }
            set
            {
                this.label = value;
                this.OnPropertyChanged( nameof(this.Label) );
            }
        }

        public bool NextButtonEnabled
        {
            get { return this.nextButtonEnabled; }
            set
            {
                this.nextButtonEnabled = value;
                this.OnPropertyChanged( nameof(this.NextButtonEnabled) );
            }
        }

        public bool BackButtonEnabled
        {
            get { return this.backButtonEnabled; }
            set
            {
                this.backButtonEnabled = value;
                this.OnPropertyChanged( nameof(this.BackButtonEnabled) );
            }
        }

        public bool CancelButtonEnabled
        {
            get { return this.cancelButtonEnabled; }
            set
            {
                this.cancelButtonEnabled = value;
                this.OnPropertyChanged( nameof(this.CancelButtonEnabled) );
            }
        }

        // The tools page hides the Back button where it starts the wizard; the wizard shows Back when it is enabled.
        public bool IsBackButtonVisible
        {
            get { return this.BackButtonEnabled; }
            set { this.BackButtonEnabled = value; }
        }

        public virtual bool IsPartVisible => true;

        public virtual bool IsLabelVisible => this.label != null;

        public virtual bool IsLabelEnabled => true;

        FrameworkElement IWizardPart.Content => this;

        public WizardBookmark CurrentBookmark => this.bookmark;

        WizardBookmark IWizardLabel.Bookmark => this.bookmark;

        public virtual void OnActivated()
        {
        }

        public virtual void OnInactivated()
        {
        }

        public virtual void OnNext()
        {
            this.Controller.GoToNextPage();
        }

        public virtual void OnCancel()
        {
            this.Controller.Close( false );
        }

        public void AssignBookmark( WizardBookmark bookmark )
        {
            this.bookmark = bookmark;
        }

        public void GoToBookmark( WizardBookmark bookmark, int level = 0 )
        {
            // A page has no parts below it: its sequence has selected it.
        }

        public void PopulateLabels( IList<IWizardLabel> labels )
        {
            labels.Add( this );
        }

        protected void OnPropertyChanged( string propertyName )
        {
            this.PropertyChanged?.Invoke( this, new PropertyChangedEventArgs( propertyName ) );
        }
    }
}
