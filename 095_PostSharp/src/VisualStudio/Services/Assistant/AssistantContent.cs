/*
 * Holds one titled group of assistant entries in three lists (code fixes, documentation articles
 * and other tasks), each created empty by the constructor so that IsEmpty can count them without
 * null checks.
 */
using System.Collections.Generic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Assistant
{
    [Freezable]
    public sealed class AssistantContent
    {
        public string Id { get; set; }

        public string Title { get; set; }

        [Child]
        public IList<CodeFixAssistantItem> CodeFixes { get; private set; }

        /// <summary>
        /// Marked as a reference rather than a child, so these articles are not owned by this
        /// content the way the other two lists are.
        /// </summary>
        [Reference]
        public IList<DocumentationArticle> DocumentationArticles { get; private set; }

        [Child]
        public IList<OtherAssistantItem> OtherTasks { get; private set; }

        public bool IsEmpty
            => this.CodeFixes.Count == 0 
               && this.DocumentationArticles.Count == 0 
               && this.OtherTasks.Count == 0;

        /// <summary>
        /// Id is not set here and stays null until a caller assigns it.
        /// </summary>
        public AssistantContent(string title)
        {
            this.Title = title;
            this.CodeFixes = new AdvisableCollection<CodeFixAssistantItem>();
            this.DocumentationArticles = new AdvisableCollection<DocumentationArticle>();
            this.OtherTasks = new AdvisableCollection<OtherAssistantItem>();
        }
    }

   
}
