/*
 * Holds one assistant entry's content: a title, an id and three lists (code fixes, documentation
 * articles and other tasks), with IsEmpty reporting when all three lists are empty.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

#pragma warning disable 67

namespace PostSharp.VisualStudio.Services.Assistant
{
    [Freezable]
    public sealed class AssistantContent
    {
        public AssistantContent( string title )
        {
            this.Title = title;
            // The lists are AdvisableCollection instances so the PostSharp model aspects declared
            // on this class can also apply to the collections.
            this.CodeFixes = new AdvisableCollection<CodeFixAssistantItem>();
            this.DocumentationArticles = new AdvisableCollection<DocumentationArticle>();
            this.OtherTasks = new AdvisableCollection<OtherAssistantItem>();
        }

        public string Id { get; set; }

        public string Title { get; set; }

        [Child]
        public IList<CodeFixAssistantItem> CodeFixes { get;  private set; }

        /// <summary>
        /// Reference marks the articles as referenced rather than owned, unlike the Child lists.
        /// </summary>
        [Reference]
        public IList<DocumentationArticle> DocumentationArticles { get;  private set; }

        [Child]
        public IList<OtherAssistantItem> OtherTasks { get;  private set; }

        public bool IsEmpty => this.CodeFixes.Count == 0 && this.DocumentationArticles.Count == 0 && this.OtherTasks.Count == 0;
    }
}
