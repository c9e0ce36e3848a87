/*
 * WPF view of the Assist window: it binds to itself, shows the AssistItem entries pushed in
 * through AddItems, and opens pages in a browser from its click handlers. The documentation and
 * task-link handlers cast the clicked Hyperlink's data context, so the markup must bind those
 * hyperlinks to a DocumentationArticle or a TaskWithHyperlinkAssistItem.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using PostSharp.VisualStudio.View.ToolWindows.Learn;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.ToolWindows.Assist
{
  /// <summary>
  /// Interaction logic for AssistWpfControl.xaml
  /// </summary>
  public partial class AssistWpfControl : UserControl
  {
    private readonly ObservableCollection<AssistItem> items = new ObservableCollection<AssistItem>();

    public AssistWpfControl()
    {
      InitializeComponent();

      // Using itself as the data context lets the markup bind to Items directly.
      this.DataContext = this;
    }

    public ObservableCollection<AssistItem> Items { get { return items; } }

    private void DocumentationHyperlink_OnClick(object sender, RoutedEventArgs e)
    {
      WebBrowser.OpenUrl( Links.Documentation, "Learn" );
    }

    private void ExamplesHyperlink_OnClick(object sender, RoutedEventArgs e)
    {
      WebBrowser.OpenUrl(Links.Samples, "Learn");
    }

    private void ScreencastsHyperlink_OnClick(object sender, RoutedEventArgs e)
    {
      WebBrowser.OpenUrl(Links.Samples, "Learn");
    }

    public void AddItems(AssistItem[] assistItems)
    {
      // Replaces the contents instead of appending; the same collection instance is kept, so
      // existing bindings keep tracking it and receive one notification per added item.
      this.Items.Clear();

      foreach (var assistItem in assistItems)
      {
        this.Items.Add( assistItem );
      }
    }

    private void Hyperlink_OnClick(object sender, RoutedEventArgs e)
    {
      
    }

    private void DocumentationAssistItem_OnClick(object sender, RoutedEventArgs e)
    {
      // Appends the article id to a fixed documentation base address.
      WebBrowser.OpenUrl("http://doc.productdocs.example/" + (((DocumentationArticle)((Hyperlink)sender).DataContext).ArticleId), "Assist");
    }

    private void TaskWithHyperlinkAssistItemk_OnClick(object sender, RoutedEventArgs e)
    {
      WebBrowser.OpenUrl(((TaskWithHyperlinkAssistItem)((Hyperlink)sender).DataContext).HyperlinkAddress, "Assist");
    }
  }
}
