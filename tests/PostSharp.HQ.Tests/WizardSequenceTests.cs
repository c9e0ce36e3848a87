/*
 * Checks that a WizardSequence, built with a page that is also its only process, calls the page's
 * OnActivated exactly once when the sequence itself is activated.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using PostSharp.HQ.Wizard;
using Xunit;

namespace PostSharp.HQ.Tests
{
    // The 3.x HQ's wizard sequence, started as its wizard starts it (one process of one page).
    public class WizardSequenceTests
    {
        [Fact]
        public void StartingTheWizardActivatesItsFirstPageOnce()
        {
            var page = new CountingPage();
            // The page is passed both as the first part and as the single process, and its
            // GetParts returns only itself, so activation has no other part to reach.
            var sequence = new WizardSequence( page, new IWizardProcess[] { page } );

            sequence.OnActivated();

            Assert.Equal( 1, page.Activations );
        }

        // A page that counts its activations, its own process and controller.
        private class CountingPage : IWizardPart, IWizardProcess, IWizardController
        {
            /// <summary>
            /// Raised only in OnActivated; every other member is a fixed value or an empty body, so
            /// this count is all the page records.
            /// </summary>
            public int Activations;

            public event PropertyChangedEventHandler PropertyChanged;

            public string Caption => "Page";
            public FrameworkElement Content => null;
            public bool IsPartVisible => true;
            public bool NextButtonEnabled => true;
            public bool BackButtonEnabled => true;
            public bool CancelButtonEnabled => true;
            public bool IsFinal => false;
            public WizardBookmark CurrentBookmark => null;

            public void OnActivated() => this.Activations++;
            public void OnInactivated() { }
            public void OnNext() { }
            public void OnCancel() { }
            public void AssignBookmark( WizardBookmark bookmark ) { }
            public void GoToBookmark( WizardBookmark bookmark, int level = 0 ) { }
            public void PopulateLabels( IList<IWizardLabel> labels ) { }

            /// <summary>
            /// Gives the page itself as the process's only part.
            /// </summary>
            public IWizardPart[] GetParts( IWizardController controller ) => new IWizardPart[] { this };

            public void Branch( params IWizardPart[] parts ) { }
            public void GoToNextPage() { }
            public void Close( bool success ) { }
            public void OnLabelsChanged() { }
        }
    }
}
