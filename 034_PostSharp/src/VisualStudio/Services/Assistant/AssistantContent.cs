/*
 * Holds a titled group of assistant items for the PostSharp Freezable model. Documentation
 * articles are marked as references and other tasks as owned children, so freezing treats the two
 * lists differently. IsEmpty checks both lists.
 */
using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Assistant
{
    [Freezable]
    public sealed partial class AssistantContent
    {
        public AssistantContent( string title )
        {
            this.Title                = title;
            this.DocumentationArticles = new AdvisableCollection<DocumentationArticle>();

            // ReSharper disable once UseObjectOrCollectionInitializer
            this.OtherTasks = new AdvisableCollection<OtherAssistantItem>();
        }

        public string Id { get; set; }

        public string Title { get; set; }

        [Reference]
        public IList<DocumentationArticle> DocumentationArticles { get; private set; }

        [Child]
        public IList<OtherAssistantItem> OtherTasks { get; private set; }

        /// <summary>
        /// True only when both lists have no items. Id and Title are not checked, so a titled
        /// object can still be empty.
        /// </summary>
        public bool IsEmpty => this.DocumentationArticles.Count == 0 && this.OtherTasks.Count == 0;
    }
}
