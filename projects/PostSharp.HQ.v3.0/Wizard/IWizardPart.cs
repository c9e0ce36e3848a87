using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace PostSharp.HQ.Wizard
{
    // A page or a sequence of pages of the synchronous wizard of the 3.x line, written from its callers (WizardSequence).
    public interface IWizardPart : INotifyPropertyChanged
    {
        string Caption { get; }

        FrameworkElement Content { get; }

        bool IsPartVisible { get; }

        bool NextButtonEnabled { get; }

        bool BackButtonEnabled { get; }

        bool CancelButtonEnabled { get; }

        bool IsFinal { get; }

        WizardBookmark CurrentBookmark { get; }

        void OnActivated();

        void OnInactivated();

        void OnNext();

        void OnCancel();

        void AssignBookmark( WizardBookmark bookmark );

        void GoToBookmark( WizardBookmark bookmark, int level = 0 );

        void PopulateLabels( IList<IWizardLabel> labels );
    }
}
