using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.View.Assistant
{
    // Constructors of the assistant's view models, which 034 (content) and 038 (items) lost. The 6.7 content holds
    // documentation articles and other tasks (its code fixes and their diagnostics went with 038's diagnostic hub), so
    // the content's current item is, as in 038's refresh without diagnostics, its first task not ignored.

    public partial class AssistantContentViewModel
    {
        private AssistantContentViewModel( AssistantContent content )
        {
            this.model = content;
            this.ignoredItems = new HashSet<string>();
            this.DocumentationArticles = new ObservableCollection<DocumentationArticle>( content.DocumentationArticles );

            var currentTask = content.OtherTasks.FirstOrDefault( t => !this.ignoredItems.Contains( t.Id ) );

            if ( currentTask != null )
            {
                this.OtherAssistantItem = currentTask;
                this.CurrentItem = new OtherAssistantItemViewModel( currentTask );
            }

            this.CurrentItems = new[] { this.CurrentItem };
            this.CompletedVisibility = this.CurrentItem == null ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    public abstract partial class AssistantItemViewModel<T>
    {
        protected AssistantItemViewModel( T item )
        {
            this.item = item;
        }
    }

    public partial class OtherAssistantItemViewModel
    {
        public OtherAssistantItemViewModel( OtherAssistantItem item ) : base( item )
        {
        }
    }
}
