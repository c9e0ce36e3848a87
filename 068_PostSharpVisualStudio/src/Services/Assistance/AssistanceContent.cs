/*
 * Models the assistance shown for one subject: a titled container holds three separate lists of
 * code fixes, documentation articles and other tasks. Each entry derives from a common base that
 * carries an id, a title and an optional description. Consumers fill the lists after construction
 * and can use IsEmpty to tell whether anything was added.
 */
using PostSharp.Sdk;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.Assistance
{
    public sealed class AssistanceContent
    {
        public AssistanceContent(string title)
        {
            this.Title = title;
            // The three lists are created here and their setters are private, so they are never
            // null; callers add entries to them rather than replacing them.
            this.CodeFixes = new List<CodeFixAssistanceItem>();
            this.DocumentationArticles = new List<DocumentationArticle>();
            this.OtherTasks = new List<OtherAssistanceItem>();
        }

        public string Title { get; set; }

        public IList<CodeFixAssistanceItem> CodeFixes { get; private set; }

        public IList<DocumentationArticle> DocumentationArticles { get; private set; }

        public IList<OtherAssistanceItem> OtherTasks { get; private set; }

        public bool IsEmpty 
        { 
            get 
            {
                // True only when all three lists have no entries; a non-empty title alone does not
                // count.
                return this.CodeFixes.Count == 0 && this.DocumentationArticles.Count == 0 && this.OtherTasks.Count == 0;
            } 
        }
    }

    public abstract class AssistanceItem
    {
        protected AssistanceItem( string id, string title, string description = null)
        {
            this.Description = description;
            this.Title = title;
            this.Id = id;
        }

        public string Id { get; private set; }

        public string Title { get; private set; }

        public string Description { get; private set; }
    }

    public class DocumentationArticle : AssistanceItem
    {
        /// <summary>
        /// The base id gets a "documentation:" prefix, so article "abc" has Id "documentation:abc"
        /// while ArticleId keeps "abc".
        /// </summary>
        public DocumentationArticle(string articleId, string articleTitle)
            : base("documentation:" + articleId, articleTitle)
        {
            this.ArticleId = articleId;
        }

        public string ArticleId { get; private set; }
    }

    public class CodeFixAssistanceItem : AssistanceItem
    {
        private readonly string[] diagnosticIds;
        public CodeFixAssistanceItem(string id, string title, string description, string[] diagnosticIds= null )
            : base(id, title, description)
        {
            // A null argument becomes an empty array, so DiagnosticIds is never null.
            this.diagnosticIds = diagnosticIds ?? new string[0];
        }

        public string[] DiagnosticIds
        {
            get
            {
                return this.diagnosticIds;
            }
        }
    }

    public class OtherAssistanceItem : AssistanceItem
    {
        public OtherAssistanceItem(string id, string title, string description, string hyperlinkText, string hyperlinkAddress)
            :base(id,title, description)
        {
            this.HyperlinkText = hyperlinkText;
            this.HyperlinkAddress = hyperlinkAddress;
        }

        public string HyperlinkText { get; private set; }
        
        public string HyperlinkAddress { get; private set; }
    }
}
