using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace PostSharp.Settings.Wizard
{
    // The contracts of the settings wizard, which no part declares (the wizard of 034, 095, 105 and 119 and the
    // processes of the settings program and of the IDE extension implement and call them); written from those
    // callers and implementers, with the members they use.

    /// <summary>
    /// A task for the wizard (install a package, add an aspect, register a licence…), which gives the pages it
    /// needs.
    /// </summary>
    public interface IWizardProcess
    {
        Task<IWizardPart[]> GetPartsAsync( IWizardController controller );
    }

    /// <summary>
    /// Moves the wizard through its pages; a page or a sequence of pages receives the controller of its parent.
    /// </summary>
    public interface IWizardController
    {
        /// <summary>Replaces the pages after the current one with these, and goes to the first of them.</summary>
        Task BranchAsync( params IWizardPart[] parts );

        Task GoToNextPageAsync();

        /// <summary>Leaves the current sequence of pages for the next page of the parent.</summary>
        Task EndSequenceAsync();

        Task CloseAsync( bool success );

        Task OnLabelsChangedAsync();
    }

    /// <summary>
    /// A page of the wizard, or a sequence of pages that shows its current page.
    /// </summary>
    public interface IWizardPart : INotifyPropertyChanged
    {
        string Caption { get; }

        bool NextButtonEnabled { get; }

        bool BackButtonEnabled { get; }

        bool CancelButtonEnabled { get; }

        /// <summary>Whether the page ends the wizard (its "next" button completes it).</summary>
        bool IsFinal { get; }

        /// <summary>Whether the page is shown at all; a hidden page is skipped.</summary>
        bool IsPartVisible { get; }

        FrameworkElement Content { get; }

        Task OnCancelAsync();

        Task OnNextAsync();

        Task OnActivatedAsync();

        Task OnInactivatedAsync();

        WizardBookmark CurrentBookmark { get; }

        Task AssignBookmarkAsync( WizardBookmark bookmark );

        Task GoToBookmarkAsync( WizardBookmark bookmark, int level = 0 );

        Task PopulateLabelsAsync( IList<IWizardLabel> labels );
    }

    /// <summary>
    /// The label of a page in the wizard's list of steps.
    /// </summary>
    public interface IWizardLabel
    {
        string Label { get; }

        bool IsLabelVisible { get; }

        bool IsLabelEnabled { get; }

        WizardBookmark Bookmark { get; }
    }
}
