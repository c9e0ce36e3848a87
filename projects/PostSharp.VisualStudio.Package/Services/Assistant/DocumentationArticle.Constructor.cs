namespace PostSharp.VisualStudio.Services.Assistant
{
    // The constructor the quick actions call (`new DocumentationArticle( "undoredo", "Implementing Undo/Redo" )`),
    // which no copy of the class holds: the article's id names the documentation page and is the item's id.
    public partial class DocumentationArticle
    {
        public DocumentationArticle( string articleId, string title )
            : base( articleId, title )
        {
            this.ArticleId = articleId;
        }
    }
}
