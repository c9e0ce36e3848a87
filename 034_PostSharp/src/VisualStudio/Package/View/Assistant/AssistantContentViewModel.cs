/*
 * A view model for one assistant content entry. It shows the entry's documentation articles and
 * picks one current item: a code fix for the earliest matching diagnostic from the diagnostic hub
 * or, when no diagnostic matches, the first other task that is not ignored. The constructor builds
 * the set of diagnostic IDs to watch once, from the content's code fixes. Each change event from
 * the hub re-runs the same selection through a listener that holds the view model weakly. Ignoring
 * an item adds its ID to a filter set and selects again, and every selection recomputes the
 * visibility properties the view binds to.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Package.View.Diagnostics;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.Package.View.Assistant
{
    [ReaderWriterSynchronized]
    [NotifyPropertyChanged]
    public class AssistantContentViewModel
    {
        /// <summary>
        /// Orders spans by path, then start line, then start character; the end position is
        /// ignored, so two spans that start at the same point compare equal. For example, a.cs at
        /// 3:5 sorts before a.cs at 10:0, and both sort before b.cs at 1:0.
        /// </summary>
        private class LocationComparer : IComparer<FileLinePositionSpan>
        {
            public static readonly LocationComparer Instance = new LocationComparer();

            public int Compare(FileLinePositionSpan x, FileLinePositionSpan y)
            {
                int result = x.Path.CompareTo(y.Path);
                if (result != 0)
                    return result;

                result = x.Span.Start.Line.CompareTo(y.Span.Start.Line);
                if (result != 0)
                    return result;

                result = x.Span.Start.Character.CompareTo(y.Span.Start.Character);
                if (result != 0)
                    return result;

                return 0;
            }
        }

        /// <summary>
        /// Holds the view model only through a weak reference, so the hub's event subscription does
        /// not keep it alive; events that arrive after the view model is collected do nothing.
        /// </summary>
        [ReaderWriterSynchronized]
        private class WeakEventListener
        {
            [Reference] private readonly WeakReference<AssistantContentViewModel> parentWeakReference;

            public WeakEventListener(AssistantContentViewModel parent)
            {
                this.parentWeakReference = new WeakReference<AssistantContentViewModel>(parent);
            }

            public void OnDiagnosticsChanged(object sender, EventArgs e)
            {
                AssistantContentViewModel parent;
                if (this.parentWeakReference.TryGetTarget(out parent))
                    parent.OnDiagnosticsChanged(sender, e);
            }
        }

        [Reference]
        private readonly AssistantContent model;

        /// <summary>
        /// The union of the diagnostic IDs of all code fixes, filled once in the constructor; an ID
        /// shared by several fixes is stored once.
        /// </summary>
        [Reference]
        private readonly HashSet<string> diagnosticIdsOfInterest = new HashSet<string>();

        /// <summary>
        /// Holds both diagnostic distinct keys and other-task IDs in one set; entries are added and
        /// never removed.
        /// </summary>
        [Reference]
        private readonly HashSet<string> ignoredItems = new HashSet<string>();

        [Reference]
        private readonly DiagnosticHub diagnosticHub;

        [Reference]
        private IList<DiagnosticInfo> diagnostics;

        [Reference]
        private readonly IAssistantVisibilityManager assistantContentVisibilityManager;

        [Reference]
        private readonly IEditorOptions editorOptions;

        [Child]
        private WeakEventListener diagnosticsUpdatedEventListener;

        public AssistantContentViewModel(AssistantContent content, DiagnosticHub diagnosticHub, IAssistantVisibilityManager assistantContentVisibilityManager, IEditorOptions editorOptions)
        {
            this.model = content;
            this.assistantContentVisibilityManager = assistantContentVisibilityManager;
            this.editorOptions = editorOptions;
            this.DocumentationArticles = new ObservableCollection<DocumentationArticle>(content.DocumentationArticles);
            this.diagnosticHub = diagnosticHub;

            // The ID set must be filled before the first UpdateDiagnostics call, which filters
            // against it; otherwise the first selection would find no diagnostics.
            foreach (string diagnosticId in content.CodeFixes.SelectMany(cf => cf.DiagnosticIds))
            {
                this.diagnosticIdsOfInterest.Add(diagnosticId);
            }

            this.UpdateDiagnostics();

            this.diagnosticsUpdatedEventListener = new WeakEventListener(this);
            this.diagnosticHub.DiagnosticsChanged += this.diagnosticsUpdatedEventListener.OnDiagnosticsChanged;

            this.UpdateDocumentation();
        }

        [Reference]
        public ObservableCollection<DocumentationArticle> DocumentationArticles { get; private set; }

        public Visibility DocumentationVisibility { get; private set; }

        public Visibility ItemVisibility { get; private set; }

        public Visibility CompletedVisibility { get; private set; }

        [IgnoreAutoChangeNotification]
        public string Title
        {
            get { return this.model.Title; }
        }

        [Reference]
        public OtherAssistantItem OtherAssistantItem { get; private set; }

        [Reference]
        public AssistantItemViewModel CurrentItem { get; private set; }

        [Reference]
        public AssistantItemViewModel[] CurrentItems { get; private set; }

        public Visibility ShowFixVisibility { get; private set; }

        private void UpdateDocumentation()
        {
            this.DocumentationVisibility = this.DocumentationArticles.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDiagnosticsChanged( object sender, EventArgs e )
        {
            this.UpdateDiagnostics();
        }

        private void UpdateDiagnostics()
        {
            // Keeps diagnostics whose ID is watched and whose distinct key is not ignored, then
            // sorts them by location, so the first one is the earliest in the first file path.
            this.diagnostics = this.diagnosticHub.GetDiagnostics()
                .Where( d => this.diagnosticIdsOfInterest.Contains( d.Diagnostic.Id ) ).Where(d => !this.ignoredItems.Contains(d.GetDistinctKey()))
                .OrderBy(d => d.Diagnostic.Location.GetLineSpan(), LocationComparer.Instance)
                .ToList();

            var currentDiagnostic = this.diagnostics.FirstOrDefault();

            if (currentDiagnostic != null)
            {
                // First cannot throw here, because every kept diagnostic has an ID that came from
                // one of these code fixes.
                var currentCodeFix = this.model.CodeFixes.First(cf => cf.DiagnosticIds.Contains(currentDiagnostic.Diagnostic.Id));

                // Counts every remaining diagnostic handled by this fix, not just those with the
                // same ID. If the fix covers IDs A and B and the list holds two A and one B, the
                // count is 3.
                var diagnosticsCount = this.diagnostics.Count(d => currentCodeFix.DiagnosticIds.Contains(d.Diagnostic.Id));


                this.ItemVisibility = Visibility.Visible;
                this.CurrentItem = new CodeFixViewModel(currentCodeFix, currentDiagnostic, diagnosticsCount);
                this.ShowFixVisibility = Visibility.Visible;
            }
            else
            {
                this.ShowFixVisibility = Visibility.Collapsed;

                // Other tasks are filtered by their own Id against the same ignored set.
                var item = this.model.OtherTasks.FirstOrDefault(t => !this.ignoredItems.Contains(t.Id));

                if (item != null)
                {
                    this.ItemVisibility = Visibility.Visible;
                    this.CurrentItem = new OtherAssistantItemViewModel(item);
                }
                else
                {
                    this.ItemVisibility = Visibility.Collapsed;
                }

            }

            // A one-element array for list bindings; it holds null if no item has been chosen yet.
            this.CurrentItems = new[] { this.CurrentItem };

            // Completed is shown exactly when no item is shown.
            this.CompletedVisibility = ItemVisibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }


        /// <summary>
        /// After the ID is added, selecting again moves on to the next diagnostic or task. The
        /// OtherAssistantItem branch is used only when CurrentItem is null.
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
                this.ignoredItems.Add(OtherAssistantItem.Id);
                this.UpdateDiagnostics();
            }
        }

        /// <summary>
        /// Turns the assistant off for all content through the editor options and saves the change.
        /// </summary>
        internal void DisableAllItems()
        {
            this.editorOptions.ShowAssistant = false;
            this.editorOptions.Save();
        }

        /// <summary>
        /// Hides only this content entry through the visibility manager; other entries and the
        /// global option are unaffected.
        /// </summary>
        internal void HideCurrentItem()
        {
            this.assistantContentVisibilityManager.SetVisibility(this.model, AssistantVisibility.Hidden);
        }
    }
}
