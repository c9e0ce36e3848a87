/*
 * Shows per-project code metrics in a WPF data grid, with a final row that totals the whole
 * solution, and lets the user copy that table to the clipboard. The control starts collapsed and
 * disabled; Initialize must be called to show it, clear the flag and run MEF composition.
 * Composition triggers OnImportsSatisfied, which subscribes to solution updates and fills the
 * grid. Each update rebuilds the project view models from scratch. The hyperlinks panel appears
 * only while the mouse is over the control and the grid columns plus the panel fit within its
 * width.
 */
#pragma warning disable 414

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Services;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;

namespace PostSharp.VisualStudio.View.Metrics
{
    /// <summary>
    /// Interaction logic for MetricsWpfControl.xaml
    /// </summary>
    [ThreadAffine]
    public partial class MetricsWpfControl : IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Filled only by SatisfyImportsOnce in Initialize, so it is null until then.
        /// </summary>
        [Import, Reference] private IModelService modelService;
        [Reference] private SolutionInfo solutionInfo;
        [Reference] private SolutionViewModel solutionViewModel;
        private bool disabled;
        [Reference] private List<AbstractProjectViewModel> projectsViewModels;
        [Reference] private readonly MetricsConfigurationViewModel configurationViewModel;

        public MetricsWpfControl()
        {
            // While disabled, the import callback, hyperlink visibility and copy handlers return
            // early, because solutionInfo is not assigned yet.
            this.disabled = true;
            this.InitializeComponent();
            this.Visibility = Visibility.Collapsed;

            // DataGridColumn.ActualWidth is read through a property descriptor so each column
            // resize triggers a new hyperlink visibility check.
            var columnWidthDescriptor = DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn));
            // Looks up the "Configuration" resource; the Show*Ratio flags used when copying come
            // from this object.
            this.configurationViewModel = (MetricsConfigurationViewModel)this.TryFindResource("Configuration");

            foreach (var column in this.dataGrid.Columns)
            {
                columnWidthDescriptor.AddValueChanged(column, this.OnColumnWidthPropertyChanged);
            }
        }

        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            // Composition that runs before Initialize clears the flag does nothing here.
            if (this.disabled)
                return;

            this.solutionInfo = this.modelService.Solution;
            this.solutionInfo.Updated += this.OnSolutionUpdated;

            this.UpdateData();
        }

        private void UpdateData()
        {
            // Projects are sorted by name, and any project with neither ratio is dropped.
            var projects = this.solutionInfo.Projects.Select((p) => new ProjectViewModel(p)).OrderBy(p => p.ProjectName).ToList<AbstractProjectViewModel>();
            projects = projects.Where ((p) => p.LinesOfCodeAvoidedRatio != null || p.LinesOfCodeSavedRatio != null).ToList();

            if (projects.Count > 0)
            {
                var orderedProjects = projects.Where(p => p.LinesOfCodeAvoidedRatio != null || p.LinesOfCodeSavedRatio != null).ToList();
                // Null counts add as zero; for example, totals of 1000 and 500 with avoided counts
                // of 200 and null give a solution row of 1500 and 200.
                this.solutionViewModel = new SolutionViewModel(orderedProjects.Sum((p) => p.TotalLinesOfCode.GetValueOrDefault(0)),
                                                               orderedProjects.Sum((p) => p.LinesOfCodeAvoided.GetValueOrDefault(0)),
                                                               orderedProjects.Sum((p) => p.EnhancedTypesCount.GetValueOrDefault(0)));
                // The solution row is added after the sorted projects, so it is last in both the
                // grid and the copied text.
                projects.Add(this.solutionViewModel);
            }
            else
                this.solutionViewModel = new SolutionViewModel(0,0,0);

            this.projectsViewModels = projects;
            // A new list is assigned on every update rather than changing the old one in place.
            this.dataGrid.ItemsSource = projects;
        }

        private void OnSolutionUpdated(object sender, EventArgs e)
        {
            this.UpdateData();
        }

        internal void Initialize(System.ComponentModel.Composition.ICompositionService compositionService)
        {
            this.Visibility = Visibility.Visible;
            // The flag must be cleared before SatisfyImportsOnce, or OnImportsSatisfied would
            // return without loading data.
            this.disabled = false;

            MetricsUtilities.ReportFeatureUsage("MetricsWpfControl");

            AttributedModelServices.SatisfyImportsOnce(compositionService, this);
            AttributedModelServices.SatisfyImportsOnce(compositionService, this.configurationViewModel);
        }

        private void howHyperlink_Click(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.MetricsHow, "Metrics", null);
        }

        private void roiHyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The query string carries the solution totals from the last UpdateData call.
            WebBrowser.OpenUrl(Links.MetricsRoi, "Metrics", string.Format("total={0}&avoided={1}&version={2}", this.solutionViewModel.TotalLinesOfCode, this.solutionViewModel.LinesOfCodeAvoided, "6.1.12.0"));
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
            if (disabled)
                return;

            // The emptiness test counts all solution projects, not just the filtered ones shown in
            // the grid.
            if (!this.IsMouseOver || this.solutionInfo.Projects.Count == 0)
            {
                this.hyperlinksPanel.Visibility = Visibility.Hidden;
            }
            else
            {
                // With columns of 300 and 200 and a 150-wide panel, the total is 650; a control
                // 600 wide hides the panel, and one 700 wide shows it.
                var totalWidth = this.dataGrid.Columns.Sum(c => c.ActualWidth) + this.hyperlinksPanel.ActualWidth;
                this.hyperlinksPanel.Visibility = totalWidth < this.ActualWidth ? Visibility.Visible : Visibility.Hidden;
            }
        }

        private void CopyToClipboardClicked(object sender, RoutedEventArgs e)
        {
            // Usage is reported before the guard, so clicks are counted even when nothing is
            // copied.
            MetricsUtilities.ReportFeatureUsage("MetricsWpfControl.CopyToClipboard");

            if(this.disabled || this.projectsViewModels == null || this.projectsViewModels.Count == 0)
                return;

            var sb = new StringBuilder();
            // Header is required for copy and paste in Excel
            sb.Append("Project" + '\t');
            sb.Append("Manual Lines of Code #" + '\t');
            sb.Append("Saved Lines of Code #" + '\t');

            // Ratio columns appear in the header only when enabled; the row loop checks the same
            // flags so the columns stay aligned.
            if (this.configurationViewModel.ShowAvoidedRatio) sb.Append("Avoided %" + '\t');
            if (this.configurationViewModel.ShowSavedRatio) sb.Append("Saved %" + '\t');
 
            sb.AppendLine();

            foreach (var projectViewModel in this.projectsViewModels)
            {
                sb.Append(projectViewModel.ProjectName);
                sb.Append('\t');
                // These counts are nullable; a null value appends nothing and leaves an empty cell
                // between the tabs.
                sb.Append(projectViewModel.TotalLinesOfCode);
                sb.Append('\t');
                sb.Append(projectViewModel.LinesOfCodeAvoided);

                if (this.configurationViewModel.ShowAvoidedRatio)
                {
                    sb.Append('\t');
                    sb.Append(projectViewModel.LinesOfCodeAvoidedRatio);
                }

                if (this.configurationViewModel.ShowSavedRatio)
                {
                    sb.Append('\t');
                    sb.Append(projectViewModel.LinesOfCodeSavedRatio);
                }

                // Each row ends with the enhanced types count.
                sb.Append('\t');
                sb.Append(projectViewModel.EnhancedTypesCount);
                sb.Append("\n");
                sb.AppendLine();
            }

            // The tab-separated text replaces whatever the clipboard held before.
            Clipboard.SetText(sb.ToString());
        }
    }
}
