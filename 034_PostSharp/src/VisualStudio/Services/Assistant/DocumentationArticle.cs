using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Services.Assistant
{
    using Patterns.Threading;
    using System.Windows;
    using Microsoft.VisualStudio.Shell;


    /// <summary>
    /// Represents a single entry in Assistant window.
    /// </summary>
    [Immutable]
    public partial class DocumentationArticle : AssistantItem
    {
        public string ArticleId { get; private set; }


     
    }
}
