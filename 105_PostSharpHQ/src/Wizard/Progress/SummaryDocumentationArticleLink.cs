/*
 * A summary link for a documentation article, adding no state or behavior.
 */
namespace PostSharp.HQ.Wizard.Progress
{
    public class SummaryDocumentationArticleLink : SummaryLink
    {
        public SummaryDocumentationArticleLink( string title, string link ) : base( title, link )
        {
        }
    }
}
