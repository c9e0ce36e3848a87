/*
 * View model for an assistant panel that wraps an AssistantContent model. It exposes visibility
 * values for binding, derived from its documentation articles and current item. It also carries
 * out user commands: ignore the current item, turn the assistant off in the editor options, or
 * hide only this content through the visibility manager. Instances are obtained through
 * CreateAsync, which awaits initialization so DocumentationVisibility is already computed from the
 * article count when the caller receives the object. A nested comparer orders source spans by
 * path, then start line, then start character.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.CodeAnalysis;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Assistant;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.View.Assistant
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public partial class AssistantContentViewModel : AsyncInitializedObject
    {
        [Reference]
        private readonly AssistantContent model;
        [Reference] private readonly HashSet<string> ignoredItems;

        [Reference]
        public ObservableCollection<DocumentationArticle> DocumentationArticles { get; private set; }

        public Visibility DocumentationVisibility { get; private set; }

        public Visibility ItemVisibility
        {
            get
            {
                // Hidden, not Collapsed, keeps the item's layout space reserved when there is no
                // current item, unlike DocumentationVisibility, which collapses.
                if (CurrentItem != null)
                {
                    return Visibility.Visible;
                }
                else
                {                    
                    return Visibility.Hidden;
                }  
            }
        }

        public Visibility CompletedVisibility { get; private set; }

        /// <summary>
        /// Excluded from automatic change notification because the value reads straight through to
        /// the model's Title.
        /// </summary>
        [IgnoreAutoChangeNotification]
        public string Title
        {
            get { return model.Title; }
        }

        [Reference]
        public OtherAssistantItem OtherAssistantItem { get; private set; }

        [Reference]
        public AssistantItemViewModel CurrentItem { get; private set; }

        [Reference]
        public AssistantItemViewModel[] CurrentItems { get; private set; }

        [Reference] IAssistantVisibilityManager assistantContentVisibilityManager;

        [Reference] IEditorOptions editorOptions;

        protected override Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Runs during initialization, so an empty article list yields Collapsed and the
            // documentation area takes no space.
            this.UpdateDocumentation();

            return Task.CompletedTask;
        }

        public static async ValueTask<AssistantContentViewModel> CreateAsync(AssistantContent content, CancellationToken cancellationToken)
        {
            var instance = new AssistantContentViewModel(content);
            // Awaiting here means callers never receive an instance whose documentation visibility
            // has not yet been set.
            await instance.WhenInitializedAsync(cancellationToken);
            return instance;
        }

        private void UpdateDocumentation()
        {
            this.DocumentationVisibility = this.DocumentationArticles.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        internal void IgnoreCurrentItem()
        {
            // The current item takes priority, and the other item's id is recorded only when there
            // is no current item. If both are null nothing is recorded, and re-adding an id
            // already in the set has no effect.
            if (this.CurrentItem != null)
            {
                this.ignoredItems.Add(this.CurrentItem.Id);
            }
            else if (this.OtherAssistantItem != null)
            {
                this.ignoredItems.Add(this.OtherAssistantItem.Id);
            }
        }

        internal void DisableAllItems()
        {
            // Turns the assistant off for the whole editor, not just this content, and Save
            // persists the change.
            this.editorOptions.ShowAssistant = false;
            this.editorOptions.Save();
        }

        internal void HideCurrentItem()
        {
            // Hides only this content model, leaving other contents and the global ShowAssistant
            // setting untouched.
            this.assistantContentVisibilityManager.SetVisibility(this.model, AssistantVisibility.Hidden);
        }


        [Immutable]
        class LocationComparer : IComparer<FileLinePositionSpan>
        {
            public static readonly LocationComparer Instance = new LocationComparer();

            public int Compare(FileLinePositionSpan x, FileLinePositionSpan y)
            {
                var result = string.Compare(x.Path, y.Path, StringComparison.Ordinal);

                if (result != 0) return result;

                result = x.Span.Start.Line.CompareTo(y.Span.Start.Line);

                if (result != 0) return result;

                result = x.Span.Start.Character.CompareTo(y.Span.Start.Character);

                if (result != 0) return result;

                return 0;
            }
        }
    }
}
