/*
 * Shows per-project metrics in a data grid with a solution totals row, and rebuilds the rows
 * whenever the workspace service raises SolutionUpdated. The constructor leaves the control
 * collapsed and disabled while InitializeAsync fetches the workspace service and the
 * configuration. Only after both are assigned is the control shown, bound to itself and filled by
 * UpdateData. UpdateData sets the row list and the totals that the clipboard copy and the ROI link
 * read later. Mouse, size and column-width changes all go through one method, which shows the
 * hyperlinks panel only while the mouse is over the control and the columns leave room for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Utilities;

namespace PostSharp.VisualStudio.View.Metrics
{
    [ThreadAffine]
    public partial class MetricsControl : UserControl
    {
        /// <summary>
        /// Totals row from the last UpdateData that found a solution; roiHyperlink_Click reads its
        /// line counts.
        /// </summary>
        [Reference]
        private SolutionViewModel solutionViewModel;

        /// <summary>
        /// Stays true until InitializeAsync finishes, so the handlers that read workspaceService or
        /// Configuration return early until both are assigned.
        /// </summary>
        private bool disabled = true;

        /// <summary>
        /// Rows bound to the grid, in display order and with the totals row last; the clipboard
        /// copy writes them in this order.
        /// </summary>
        [Reference]
        private List<AbstractProjectViewModel> projectsViewModels;

        [Reference]
        private MetricsConfigurationViewModel Configuration;

        private IWorkspaceService workspaceService { get; set; }

        public MetricsControl()
        {
            this.InitializeComponent();
            this.Visibility = Visibility.Collapsed;

            // DataGridColumn has no CLR event for ActualWidth changes, so each column is watched
            // through the dependency property descriptor, and resizing a column recomputes
            // hyperlink visibility.
            PropertyDescriptor actualWidthDescriptor =
                DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn));
            foreach (DataGridColumn column in this.dataGrid.Columns)
            {
                actualWidthDescriptor.AddValueChanged(column, this.OnColumnWidthPropertyChanged);
            }

            MetricsUtilities.ReportFeatureUsage("MetricsWpfControl");
            // The task is not awaited, so the constructor returns while the control is still
            // collapsed; the part after CreateAsync runs later.
            this.InitializeAsync();
        }

        private async Task InitializeAsync()
        {
            // Imported from the package's service repository (the import aspect is not woven here).
            this.workspaceService = (IWorkspaceService) Services.Locator.OwnServiceRepository.RunTimeInstance.GetService( typeof(IWorkspaceService) );
            this.workspaceService.SolutionUpdated += this.OnSolutionUpdated;
            this.Configuration = await MetricsConfigurationViewModel.CreateAsync();
            this.DataContext = this;
            this.Visibility = Visibility.Visible;
            // From here the guarded handlers run, and UpdateData fills the grid for whatever
            // solution is already loaded.
            this.disabled = false;
            this.UpdateData();
        }

        private void UpdateData()
        {
            PsSolutionInfo info = this.workspaceService.Solution;

            // With no solution the grid is emptied, but projectsViewModels and solutionViewModel
            // keep their previous values.
            if (info == null)
            {
                this.dataGrid.ItemsSource = null;
                return;
            }

            List<AbstractProjectViewModel> projects =
                info.ProjectTargets.Select(p => (AbstractProjectViewModel)new ProjectViewModel(p)).OrderBy(p => p.ProjectName)
                    .ToList();

            // Drops projects that have neither ratio; for example, a project whose two ratios are
            // both null gets no row.
            projects = projects.Where(p => p.LinesOfCodeAvoidedRatio != null || p.LinesOfCodeSavedRatio != null).ToList();

            if (projects.Count > 0)
            {
                List<AbstractProjectViewModel> neededProjects = projects.Where(p => p.LinesOfCodeAvoidedRatio != null || p.LinesOfCodeSavedRatio != null).ToList();
                // A null count adds 0 to the sum, so projects with 1000 and null total lines give
                // a solution total of 1000.
                this.solutionViewModel = new SolutionViewModel(neededProjects.Sum(p => p.TotalLinesOfCode ?? 0d),
                                                               neededProjects.Sum(p => p.LinesOfCodeAvoided ?? 0d),
                                                               neededProjects.Sum(p => p.EnhancedTypesCount ?? 0d));
                // The totals row is added after the OrderBy, so it stays after the sorted projects
                // in the grid and in the copied text.
                projects.Add(this.solutionViewModel);
            }
            else
            {
                // When no project qualifies, an all-zero totals object is kept for the ROI link
                // but is not added to the rows.
                this.solutionViewModel = new SolutionViewModel(0d, 0d, 0d);
            }


            this.projectsViewModels = projects;
            this.dataGrid.ItemsSource = projects;
        }

        private void OnSolutionUpdated(object sender, EventArgs e)
        {
            this.UpdateData();
        }

        private void howHyperlink_Click(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.MetricsHow, "Metrics");
        }

        private void roiHyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Passes the solution totals from the last refresh to the ROI page as query arguments.
            string args =
                $"total={this.solutionViewModel.TotalLinesOfCode}&avoided={this.solutionViewModel.LinesOfCodeAvoided}&version={"6.7.7.0"}";
            WebBrowser.OpenUrl(Links.MetricsRoi, "Metrics", args);
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            this.ComputeHyperlinksVisibility();
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            this.ComputeHyperlinksVisibility();
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.ComputeHyperlinksVisibility();
        }

        private void OnColumnWidthPropertyChanged(object sender, EventArgs e)
        {
            this.ComputeHyperlinksVisibility();
        }

        private void ComputeHyperlinksVisibility()
        {
            if (this.disabled)
                return;

            // Hides the panel when the mouse is away or there are no projects, so it only appears
            // on hover over real data.
            if (!this.IsMouseOver || this.workspaceService.Solution == null || this.workspaceService.Solution.ProjectTargets.Count == 0)
            {
                this.hyperlinksPanel.Visibility = Visibility.Hidden;
                return;
            }

            // Shows the panel only if it fits beside the columns. For example, columns summing to
            // 500 plus a 150-wide panel fit in a 700-wide control but not in a 600-wide one.
            if (this.dataGrid.Columns.Sum(c => c.ActualWidth) + this.hyperlinksPanel.ActualWidth < this.ActualWidth)
            {
                this.hyperlinksPanel.Visibility = Visibility.Visible;
            }
            else
            {
                this.hyperlinksPanel.Visibility = Visibility.Hidden;
            }
        }

        private void CopyToClipboardClicked(object sender, RoutedEventArgs e)
        {
            MetricsUtilities.ReportFeatureUsage("MetricsWpfControl.CopyToClipboard");

            if (this.disabled || this.projectsViewModels == null || this.projectsViewModels.Count == 0)
                return;

            // Builds tab-separated text. The header and each row add the ratio columns under the
            // same configuration flags, which keeps the columns aligned.
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append("Project\t");
            stringBuilder.Append("Manual Lines of Code #\t");
            stringBuilder.Append("Saved Lines of Code #\t");

            if (this.Configuration.ShowAvoidedRatio)
            {
                stringBuilder.Append("Avoided %\t");
            }

            if (this.Configuration.ShowSavedRatio)
            {
                stringBuilder.Append("Saved %\t");
            }

            stringBuilder.Append("Enhanced Types #\t");

            stringBuilder.AppendLine();
            foreach (AbstractProjectViewModel vm in this.projectsViewModels)
            {
                stringBuilder.Append(vm.ProjectName);
                stringBuilder.Append("\t");
                // A null count is appended as empty text, leaving an empty cell between the tabs.
                stringBuilder.Append(vm.TotalLinesOfCode);
                stringBuilder.Append("\t");
                stringBuilder.Append(vm.LinesOfCodeAvoided);

                if (this.Configuration.ShowAvoidedRatio)
                {
                    stringBuilder.Append("\t");
                    stringBuilder.Append(vm.LinesOfCodeAvoidedRatio);
                }

                if (this.Configuration.ShowSavedRatio)
                {
                    stringBuilder.Append("\t");
                    stringBuilder.Append(vm.LinesOfCodeSavedRatio);
                }

                stringBuilder.Append("\t");
                stringBuilder.Append(vm.EnhancedTypesCount);
                stringBuilder.Append("\n");
                stringBuilder.AppendLine();
            }

            Clipboard.SetText(stringBuilder.ToString());

        }
    }
}
