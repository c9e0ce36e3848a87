/*
 * Quick-action entry with the fixed id "documentation" and a constant title, listing documentation
 * articles that each pair an id with a display title. The list reference is stored as passed, not
 * copied, so later changes to that list show through.
 */
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.QuickAction
{
  public class DocumentationAssistItem : AssistItem
  {
    public DocumentationAssistItem(IList<DocumentationArticle> articles)
      : base("documentation")
    {
      this.Articles = articles;
    }

    public IList<DocumentationArticle> Articles { get; private set; }

    public override string Title
    {
      get { return "It's Documented!"; }
    }
  }

  public class DocumentationArticle
  {
    public DocumentationArticle(string articleId, string articleTitle)
    {
      ArticleTitle = articleTitle;
      ArticleId = articleId;
    }

    public string ArticleTitle { get; private set; }
    public string ArticleId { get; private set; }
  }
}
