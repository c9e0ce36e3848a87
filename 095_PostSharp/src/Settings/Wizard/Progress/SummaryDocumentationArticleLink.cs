/*
 * A kind of summary link that adds no members and exposes the base constructor publicly.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard.Progress
{
    [Immutable]
    public class SummaryDocumentationArticleLink : SummaryLink
    {
        public SummaryDocumentationArticleLink( string title, string link ) : base( title, link )
        {
        }
    }
}
