/*
 * When the page is activated, it gathers the provider's visible tasks and the distinct links they
 * offer, and binds both lists to its item controls. Clicking a link opens its address in a
 * browser.
 */
using System.Collections.Immutable;
using Dispatcher = System.Windows.Threading.Dispatcher;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Wizard.Progress
{
    /// <summary>
    /// <para>
    /// Interaction logic for SummaryPage.xaml
    /// </para>
    ///     
    /// </summary>
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class SummaryPage
    {
        [Reference]
        private readonly IProgressTaskProvider taskProvider;
	    
	    [Child( ItemsRelationship = RelationshipKind.Child )]
        private ImmutableList<IProgressTask> tasks;

        [Child( ItemsRelationship = RelationshipKind.Child )]
	    private ImmutableList<SummaryLink> summaryLinks;
        


        public override void OnActivated()
        {
            // A task that doesn't implement IHideable is always kept; a hideable task is kept only
            // while IsHidden is false.
            this.tasks = this.taskProvider.GetTasks( false ).Where( t => !(t is IHideable) || !((IHideable ) t).IsHidden ).ToImmutableList();
            // Tasks that aren't ISummaryLinksProvider add no links, and Distinct drops links that
            // compare equal.
            this.summaryLinks = this.tasks.SelectMany( t => t is ISummaryLinksProvider ? ( (ISummaryLinksProvider) t ).GetLinks() : Enumerable.Empty<SummaryLink>() ).Distinct().ToImmutableList();

            this.taskItems.ItemsSource = this.tasks;
            this.linksItems.ItemsSource = this.summaryLinks;
            

            
            base.OnActivated();
        }

        private void DocumentationItem_OnClick(object sender, RoutedEventArgs e)
        {
            // The hyperlink's DataContext must be a SummaryLink, as the binding to summaryLinks
            // provides, or the cast throws.
            WebBrowser.OpenUrl(((SummaryLink)((Hyperlink)sender).DataContext).Link, "SummaryPage", null ) ;           
        }

        
    }
}
