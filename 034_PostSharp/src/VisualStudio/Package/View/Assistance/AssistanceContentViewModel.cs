/*
 * A view model that shows one assistance item at a time. It shows the earliest diagnostic (by
 * file, line, column) that one of the content's code fixes handles, and falls back to the first
 * other task that has not been ignored. The constructor gathers the diagnostic IDs those fixes
 * cover, computes the first state, and then re-runs UpdateDiagnostics each time the hub raises
 * DiagnosticsChanged. Ignoring an item adds its key to a set that the filter excludes, so the next
 * item takes its place.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Package.View.Diagnostics;
using PostSharp.VisualStudio.Services.Assistance;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace PostSharp.VisualStudio.Package.View.Assistance
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public class AssistanceContentViewModel
    {
        /// <summary>
        /// Union of the DiagnosticIds of every code fix in the model; only diagnostics with these
        /// IDs are shown.
        /// </summary>
        [Reference]
        private HashSet<string> diagnosticIdsOfInterest = new HashSet<string>();

        /// <summary>
        /// Holds both diagnostic distinct keys and other-task IDs; entries are only ever added, so
        /// an ignored item stays hidden for the life of this instance.
        /// </summary>
        [Reference]
        private HashSet<string> ignoredItems = new HashSet<string>();

        [Reference]
        private AssistanceContent model;

        [Reference]
        private DiagnosticHub diagnosticHub;

        [Reference]
        private IList<DiagnosticInfo> diagnostics;

        public ObservableCollection<DocumentationArticle> DocumentationArticles { get; private set; }
        public Visibility DocumentationVisibility { get; private set; }
        public Visibility ItemVisibility { get; private set; }
        public Visibility CompletedVisibility { get; private set; }
        public string Title { get { return this.model.Title; } }
        public OtherAssistanceItem OtherAssistanceItem { get; private set; }
        public AssistanceItemViewModel CurrentItem { get; private set; }
        public AssistanceItemViewModel[] CurrentItems { get; private set; }

        public AssistanceContentViewModel()
        {
        }

        internal AssistanceContentViewModel( AssistanceContent content, DiagnosticHub diagnosticHub )
        {
            this.model = content;
            this.DocumentationArticles = new ObservableCollection<DocumentationArticle>( content.DocumentationArticles );
            this.diagnosticHub = diagnosticHub;

            // Duplicate IDs shared by several code fixes collapse in the set.
            foreach ( var diagnosticId in content.CodeFixes.SelectMany( cf => cf.DiagnosticIds ) )
            {
                this.diagnosticIdsOfInterest.Add( diagnosticId );
            }

            // The initial state is computed before subscribing, so the view has an item even if
            // the hub never raises the event.
            this.UpdateDiagnostics();

            this.diagnosticHub.DiagnosticsChanged += this.OnDiagnosticsChanged;

            this.UpdateDocumentation();
        }

        private void UpdateDocumentation()
        {
            this.DocumentationVisibility = (this.DocumentationArticles.Count > 0 ? Visibility.Visible : Visibility.Collapsed);
        }

        private void OnDiagnosticsChanged( object sender, EventArgs e )
        {
            this.UpdateDiagnostics();
        }

        private void UpdateDiagnostics()
        {

            // Rebuilds the list from scratch on each call: it keeps diagnostics of interest that
            // are not ignored, then sorts them with LocationComparer so the first one is the
            // earliest in path order.
            this.diagnostics = this.diagnosticHub.GetDiagnostics()
                .Where( d => this.diagnosticIdsOfInterest.Contains( d.Diagnostic.Id ) && !ignoredItems.Contains( d.GetDistinctKey() ) )
                .OrderBy( d => d.Diagnostic.Location.GetLineSpan(), LocationComparer.Instance )
                .ToList();
            var currentDiagnostic = this.diagnostics.FirstOrDefault();

            if ( currentDiagnostic != null )
            {
                // First cannot throw here, because the filter only kept IDs that came from some
                // code fix's DiagnosticIds.
                var currentCodeFix = this.model.CodeFixes.First( cf => cf.DiagnosticIds.Contains( currentDiagnostic.Diagnostic.Id ) );
                // The count covers all remaining diagnostics handled by the same fix. For example,
                // with filtered IDs A, A, B and a fix covering only A, the count is 2.
                var locationCount = this.diagnostics.Count( d => currentCodeFix.DiagnosticIds.Contains( d.Diagnostic.Id ) ); 

                this.ItemVisibility = Visibility.Visible;
                this.CurrentItem = new CodeFixViewModel( currentCodeFix, currentDiagnostic, locationCount );                
            }
            else
            {
                // Other tasks are considered only once no matching diagnostic is left.
                var otherTask = this.model.OtherTasks.FirstOrDefault( t => !this.ignoredItems.Contains( t.Id ) );

                if ( otherTask != null )
                {
                    this.ItemVisibility = Visibility.Visible;
                    this.CurrentItem = new OtherAssistanceItemViewModel( otherTask );
                }
                else
                {
                    this.ItemVisibility = Visibility.Collapsed;
                }
            }

            this.CurrentItems = new AssistanceItemViewModel[] { this.CurrentItem };
            // "Completed" is shown exactly when no item is visible.
            this.CompletedVisibility = (this.ItemVisibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed);
        }

        internal void IgnoreCurrentItem()
        {
            // Ignoring triggers an immediate recompute, so the next item becomes CurrentItem.
            if ( CurrentItem != null )
            {
                this.ignoredItems.Add( CurrentItem.Id );
                this.UpdateDiagnostics();
            }
            else if ( this.OtherAssistanceItem != null )
            {
                this.ignoredItems.Add( this.OtherAssistanceItem.Id );
                this.UpdateDiagnostics();
            }
        }

        private class LocationComparer : IComparer<Microsoft.CodeAnalysis.FileLinePositionSpan>
        {
            public static readonly LocationComparer Instance = new LocationComparer();          

            public int Compare( Microsoft.CodeAnalysis.FileLinePositionSpan x, Microsoft.CodeAnalysis.FileLinePositionSpan y )
            {
                // Orders by path first, using string.CompareTo, which is culture-sensitive. It
                // then orders by start line and start character; the end position is not compared,
                // so spans that start at the same point tie and keep their hub order under the
                // stable OrderBy.
                int c = x.Path.CompareTo( y.Path );
                if ( c != 0 )
                    return c;

                c = x.Span.Start.Line.CompareTo( y.Span.Start.Line );
                if ( c != 0 )
                    return c;

                c = x.Span.Start.Character.CompareTo( y.Span.Start.Character );
                if ( c != 0 )
                    return c;

                return 0;
            }
        }
    }
}
