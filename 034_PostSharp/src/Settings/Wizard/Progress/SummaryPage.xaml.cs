/*
 * On activation, fetches the non-hidden tasks from the provider, collects the distinct links they
 * offer, and fills the page with one row per task plus a links list. Visual Studio installation
 * tasks become check boxes that write back to the task's DoNotInstall flag. Disabled ones get a
 * warning icon whose tooltip gives the reason. Other tasks show as wrapped text, and clicking a
 * link opens it in a browser.
 */
using System;
using System.Collections.Immutable;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PostSharp.Settings.Utils;
using PostSharp.Settings.Vsx;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard.Progress
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public partial class SummaryPage
    {
        /// <summary>
        /// Visible tasks in provider order, replaced on each activation.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableList<IProgressTask> tasks;
        /// <summary>
        /// Duplicates are removed by Distinct, so this relies on SummaryLink equality.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private ImmutableList<SummaryLink> summaryLinks;
        [Reference]
        private readonly IProgressTaskProvider taskProvider;
        private static readonly Thickness basicMargin = new Thickness(0, 0, 0, 10);

        public override async Task OnActivatedAsync()
        {
            // A task is hidden only if it implements IHideable and reports IsHidden.
            this.tasks = (await this.taskProvider.GetTasksAsync(false, CancellationToken.None)).Where(t => !(t is IHideable h && h.IsHidden)).ToImmutableList();
            this.summaryLinks = this.tasks.SelectMany(t => t is ISummaryLinksProvider p ? p.GetLinks() : Enumerable.Empty<SummaryLink>()).Distinct().ToImmutableList();
            // This is the default text, and CreateTaskItemsList overwrites it when any
            // installation task is present.
            this.tbIntroText.Text = "The following actions will be performed:";
            this.CreateTaskItemsList();
            this.linksItems.ItemsSource = this.summaryLinks;

            // The base activation runs only after the page content is filled.
            await base.OnActivatedAsync();
        }

        private void CreateTaskItemsList()
        {
            // Clearing first keeps rows from piling up on repeated activation.
            this.taskItems.Items.Clear();
            foreach (var task in this.tasks)
            {
                if (task is BaseInstallVsxTask installationTask)
                {
                    this.tbIntroText.Text = "Choose where to install PostSharp Tools for Visual Studio:";
                    // The box starts checked only for enabled tasks, and disabled tasks cannot be
                    // toggled.
                    var checkBox = new System.Windows.Controls.CheckBox { Content = task.Caption, IsEnabled = installationTask.Enabled, IsChecked = installationTask.Enabled, Margin = basicMargin };
                    checkBox.Checked += (sender, args) => installationTask.DoNotInstall = false;
                    checkBox.Unchecked += (sender, args) => installationTask.DoNotInstall = true;
                    if (installationTask is DisabledInstallVsxTask disabled)
                    {
                        var warningImage = new System.Windows.Controls.Image
                        {
                            Source = Imaging.CreateBitmapSourceFromHIcon(SystemIcons.Warning.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()),
                            Width = 16, Height = 16,
                            Margin = new Thickness(13, 0, 0, 0),
                            ToolTip = disabled.Reason,
                            VerticalAlignment = VerticalAlignment.Top
                        };
                        var container = new System.Windows.Controls.StackPanel
                        {
                            Orientation = System.Windows.Controls.Orientation.Horizontal,
                            Children = { checkBox, warningImage }
                        };
                        this.taskItems.Items.Add(container);
                    }
                    else
                    {
                        this.taskItems.Items.Add(checkBox);
                    }
                }
                else
                {
                    this.taskItems.Items.Add(new System.Windows.Controls.TextBlock(new System.Windows.Documents.Run(task.Caption)) { TextWrapping = TextWrapping.Wrap, Margin = basicMargin });
                }
            }
        }
        
        private void DocumentationItem_OnClick(object sender, RoutedEventArgs e)
        {
            // The hyperlink's DataContext is the SummaryLink bound through linksItems.
            WebBrowser.OpenUrl(((SummaryLink)((System.Windows.Documents.Hyperlink)sender).DataContext).Link, "SummaryPage");
        }
    }
}
