/*
 * Drives an assistant panel that shows one item at a time from an AssistantContent model: the
 * earliest diagnostic that one of the model's code fixes handles, otherwise the first other task
 * not yet ignored, otherwise a completed state. The constructor gathers the diagnostic ids of the
 * code fixes, computes the first state, then subscribes to the DiagnosticHub through a weak
 * listener so each hub change reruns UpdateDiagnostics. Ignoring an item adds its id to a set that
 * the same recomputation filters on. ItemVisibility, ShowFixVisibility, CompletedVisibility and
 * CurrentItem are all set together in UpdateDiagnostics.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.SinceVS140.View.Diagnostics;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace PostSharp.VisualStudio.SinceVS140.View.Assistant
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public class AssistantContentViewModel
    {
        [Reference]
        readonly AssistantContent model;

        /// <summary>
        /// diagnosticIdsOfInterest holds every id listed by any of the model's code fixes.
        /// ignoredItems holds skipped ids and is checked against both a diagnostic's distinct key
        /// and a task's Id.
        /// </summary>
        [Reference]
        readonly HashSet<string> diagnosticIdsOfInterest = new HashSet<string>(), ignoredItems = new HashSet<string>();

        [Reference]
        public ObservableCollection<DocumentationArticle> DocumentationArticles { get; private set; }

        [Reference]
        readonly DiagnosticHub diagnosticHub;

        [Reference]
        IList<DiagnosticInfo> diagnostics;

        [Reference]
        readonly IAssistantVisibilityManager  assistantContentVisibilityManager;

        [Reference]
        readonly IEditorOptions editorOptions;

        public Visibility DocumentationVisibility { get; private set; }
        public Visibility ItemVisibility { get; private set; }
        public Visibility CompletedVisibility { get; private set; }

        /// <summary>
        /// Title reads straight through to the model, so automatic change notification is switched
        /// off for it.
        /// </summary>
        [IgnoreAutoChangeNotification] 
        public string Title => this.model.Title;

        [Reference]
        public OtherAssistantItem OtherAssistantItem { get; private set; }

        [Reference]
        public AssistantItemViewModel CurrentItem { get; private set; }

        [Reference]
        public AssistantItemViewModel[] CurrentItems { get; private set; }

        public Visibility ShowFixVisibility { get; private set; }

        /// <summary>
        /// The hub's event references this listener rather than the view model, so the view model
        /// can be collected while the hub lives on.
        /// </summary>
        [Child]
        WeakEventListener diagnosticsUpdatedEventListener;

        
        /// <summary>
        /// Called once, from the constructor, after DocumentationArticles has been filled.
        /// </summary>
        private void UpdateDocumentation()
        {
            this.DocumentationVisibility = this.DocumentationArticles.Count > 0
                                               ? Visibility.Visible
                                               : Visibility.Collapsed;
        }

        void OnDiagnosticsChanged(object sender, EventArgs e)
        {
            this.UpdateDiagnostics();
        }

        private void UpdateDiagnostics()
        {
            // Keeps diagnostics whose id some code fix handles and whose distinct key was not
            // ignored. They are sorted by path, then start line, then start column, so
            // FirstOrDefault picks the earliest one.
            this.diagnostics =
                this.diagnosticHub.GetDiagnostics()
                    .Where(d => this.diagnosticIdsOfInterest.Contains(d.Diagnostic.Id)
                                && !this.ignoredItems.Contains(d.GetDistinctKey()))
                    .OrderBy(d => d.Diagnostic.Location.GetLineSpan(), LocationComparer.Instance)
                    .ToList();

            var currentDiagnostic = this.diagnostics.FirstOrDefault();
            if (currentDiagnostic != null)
            {
                // A match exists as long as the model's code fixes still list the ids gathered in
                // the constructor, because every kept diagnostic passed that id filter.
                var currentCodeFix =
                    this.model.CodeFixes.First(cf => cf.DiagnosticIds.Contains(currentDiagnostic.Diagnostic.Id));
                // The count includes the current diagnostic itself. For example, three remaining
                // diagnostics whose ids this fix handles give 3.
                var otherDiagnosticsCount =
                    this.diagnostics.Count(d => currentCodeFix.DiagnosticIds.Contains(d.Diagnostic.Id));

                this.ItemVisibility = Visibility.Visible;
                this.CurrentItem = new CodeFixViewModel(currentCodeFix, currentDiagnostic, otherDiagnosticsCount);
                this.ShowFixVisibility = Visibility.Visible;
            }
            else
            {
                this.ShowFixVisibility = Visibility.Collapsed;

                // Other tasks are shown only once no matching diagnostic remains.
                var currentTask = this.model.OtherTasks.FirstOrDefault(t => !this.ignoredItems.Contains(t.Id));

                if (currentTask != null)
                {
                    this.ItemVisibility = Visibility.Visible;
                    this.CurrentItem = new OtherAssistantItemViewModel(currentTask);
                }
                else
                {
                    // CurrentItem keeps whatever it held before; only the visibility changes.
                    this.ItemVisibility = Visibility.Collapsed;
                }
            }

            // A one-element array that holds null if no item has been assigned yet.
            this.CurrentItems = new[] { this.CurrentItem };

            // The completed section is visible exactly when no item is visible.
            this.CompletedVisibility = this.ItemVisibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Forwards hub events to the parent only while the parent is still alive. After the parent
        /// is collected, events are dropped and the listener stays subscribed.
        /// </summary>
        [ReaderWriterSynchronized]
        private class WeakEventListener
        {
            [Reference]
            private readonly WeakReference<AssistantContentViewModel> parentWeakReference;

            public WeakEventListener(AssistantContentViewModel parent)
            {
                this.parentWeakReference = new WeakReference<AssistantContentViewModel>(parent);
            }

            public void OnDiagnosticsChanged(object sender, EventArgs e)
            {
                if (this.parentWeakReference.TryGetTarget(out var parent))
                {
                    parent.OnDiagnosticsChanged( sender, e );
                }
            }
        }

        /// <summary>
        /// Compares paths with string.CompareTo, then start line, then start character. End
        /// positions are not compared, so two spans that start at the same place compare equal.
        /// </summary>
        private class LocationComparer : IComparer<Microsoft.CodeAnalysis.FileLinePositionSpan>
        {
            public static readonly LocationComparer Instance = new LocationComparer();

            public int Compare(Microsoft.CodeAnalysis.FileLinePositionSpan x, Microsoft.CodeAnalysis.FileLinePositionSpan y)
            {
                var compare1 = x.Path.CompareTo(y.Path);
                if (compare1 != 0)
                {
                    return compare1;
                }

                var compare2 = x.Span.Start.Line.CompareTo(y.Span.Start.Line);
                if (compare2 != 0)
                {
                    return compare2;
                }

                var compare3 = x.Span.Start.Character.CompareTo(y.Span.Start.Character);
                if (compare3 != 0)
                {
                    return compare3;
                }

                return 0;
            }
        }

        /// <summary>
        /// Recomputing after the add moves the panel to the next diagnostic or task. Adding an id
        /// that is already in the set leaves it unchanged.
        /// </summary>
        internal void IgnoreCurrentItem()
        {
            if (this.CurrentItem != null)
            {
                this.ignoredItems.Add(this.CurrentItem.Id);
                this.UpdateDiagnostics();
            }
            else if (this.OtherAssistantItem != null)
            {
                this.ignoredItems.Add(this.OtherAssistantItem.Id);
                this.UpdateDiagnostics();
            }
        }

        /// <summary>
        /// Turns the assistant off in the editor options and saves the setting at once.
        /// </summary>
        internal void DisableAllItems()
        {
            editorOptions.ShowAssistant = false;
            editorOptions.Save();
        }

        /// <summary>
        /// Hides this content through the visibility manager without touching ignoredItems or the
        /// current item.
        /// </summary>
        internal void HideCurrentItem()
        {
            this.assistantContentVisibilityManager.SetVisibility( this.model, AssistantVisibility.Hidden );
        }

        /// <summary>
        /// Leaves every field at its default value.
        /// </summary>
        protected AssistantContentViewModel()
        {
        }
      
        protected AssistantContentViewModel( AssistantContent content, DiagnosticHub diagnosticHub, IAssistantVisibilityManager assistantContentVisibilityManager, IEditorOptions editorOptions)
        {
            this.model = content;
            this.assistantContentVisibilityManager = assistantContentVisibilityManager;
            this.editorOptions = editorOptions;

            this.DocumentationArticles = new ObservableCollection<DocumentationArticle>(content.DocumentationArticles);

            this.diagnosticHub = diagnosticHub;

            // Flattens the ids of all code fixes; duplicates collapse in the set.
            foreach (var d in content.CodeFixes.SelectMany(cf => cf.DiagnosticIds))
            {
                this.diagnosticIdsOfInterest.Add(d);
            }
            
            // Must run after diagnosticIdsOfInterest is filled, otherwise the filter would match
            // no diagnostic.
            this.UpdateDiagnostics();
            
            // We use a weak event listener because the object that we attach to (DiagnosticHub) communicates with this object through
            // a strong reference, but the hub can live longer than the assistant.
            this.diagnosticsUpdatedEventListener = new WeakEventListener(this);
            // Subscribing after the first computation means later hub changes trigger a full
            // recomputation.
            this.diagnosticHub.DiagnosticsChanged += this.diagnosticsUpdatedEventListener.OnDiagnosticsChanged;

            this.UpdateDocumentation();
           
        }     
    }
}
