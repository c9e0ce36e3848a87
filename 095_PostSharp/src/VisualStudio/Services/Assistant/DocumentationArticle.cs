/*
 * Defines an assistant entry that refers to a documentation article by its id, passing no details
 * and a start position of zero to the base item.
 */
using PostSharp.Patterns.Model;
using System.Xml.Serialization;

namespace PostSharp.VisualStudio.Services.Assistant
{
    public class DocumentationArticle : AssistantItem
    {
        public string ArticleId { get; private set; }

        public DocumentationArticle(
            string groupId,
            string title,
            string message,
            string icon,
            string filePath,
            string articleId)
            : base(groupId, title, icon, message, null, filePath, 0)
        {
            this.ArticleId = articleId;
        }
    }
}
