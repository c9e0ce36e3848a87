/*
 * Wizard summary page that, on every activation, rebuilds the list of visible progress tasks and
 * their distinct summary links, then binds both lists to the page's item controls.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Windows;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard.Progress
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class SummaryPage
    {
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableList<IProgressTask> tasks;

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableList<SummaryLink> summaryLinks;

        [Reference]
        private readonly IProgressTaskProvider taskProvider;

        public override void OnActivated()
        {
            // Tasks that implement IHideable with IsHidden set are dropped; tasks that do not
            // implement IHideable are always kept.
            this.tasks = this.taskProvider.GetTasks(false).Where(t => !(t is IHideable h && h.IsHidden)).ToImmutableList();

            // Tasks without ISummaryLinksProvider, or whose GetLinks returns null, add no links;
            // Distinct removes links that are equal under SummaryLink's equality.
            this.summaryLinks =
                this.tasks.SelectMany(t => (t as ISummaryLinksProvider)?.GetLinks() ?? Enumerable.Empty<SummaryLink>())
                    .Distinct()
                    .ToImmutableList();

            this.taskItems.ItemsSource = this.tasks;
            this.linksItems.ItemsSource = this.summaryLinks;

            base.OnActivated();
        }

        private void DocumentationItem_OnClick(object sender, RoutedEventArgs e)
        {
            // The clicked hyperlink's DataContext is the SummaryLink item it was generated for,
            // and its Link is opened.
            WebBrowser.OpenUrl(((SummaryLink)((System.Windows.Documents.Hyperlink)sender).DataContext).Link, "SummaryPage");
        }
    }
}
