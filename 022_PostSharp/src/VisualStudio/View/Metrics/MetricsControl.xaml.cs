/*
 * Shows code-size metrics per project in a WPF data grid, with a solution total row, and a
 * hyperlinks panel that appears only when it fits. The constructor hides the control and starts
 * InitializeAsync without waiting for it. InitializeAsync subscribes to workspace solution updates
 * and loads the configuration. It then makes the control visible, clears the disabled flag and
 * fills the grid through UpdateData. The mouse, size and column-width handlers all call
 * ComputeHyperlinksVisibility, and each handler reports any exception before rethrowing it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PostSharp.Model;
using PostSharp.Patterns.ExceptionServices;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.Settings.Web;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.View.Utilities;
using PsSolutionInfo = PostSharp.VisualStudio.Model.ProjectSystem.PsSolutionInfo;

namespace PostSharp.VisualStudio.View.Metrics
{
    /// <summary>
    /// Interaction logic for MetricsControl.xaml
    /// </summary>
    [ThreadAffine]
    public partial class MetricsControl
    {
        [DisableAspects(replaceWithDefault: true)]
        private IPostSharpWorkspace PostSharpWorkspace
        {
            // InitializeAsync, UpdateData and ComputeHyperlinksVisibility all reach the workspace
            // through this property rather than through the field.
            get => this.postSharpWorkspace;
            set => this.postSharpWorkspace = value;
        }

        private PostSharp.VisualStudio.Services.IPostSharpWorkspace postSharpWorkspace;

        /// <summary>
        /// Set by UpdateData whenever a solution exists; it is a zero totals row when no project
        /// qualifies. Its totals feed the ROI link query.
        /// </summary>
        private SolutionViewModel solutionViewModel;
        /// <summary>
        /// True from construction until InitializeAsync succeeds. While it is true,
        /// ComputeHyperlinksVisibility leaves the panel alone and copying to the clipboard does
        /// nothing.
        /// </summary>
        private bool disabled;

        /// <summary>
        /// Holds the rows last bound to the grid, including the total row when any project
        /// qualifies. The clipboard copy reads these rows.
        /// </summary>
        [Child]
        private AdvisableCollection<AbstractProjectViewModel> projectsViewModels;
        private MetricsConfigurationViewModel Configuration;

        public MetricsControl()
        {
            // Set before InitializeComponent, so any size or mouse event raised while the XAML
            // loads returns early from ComputeHyperlinksVisibility.
            this.disabled = true;
            this.InitializeComponent();
            this.Visibility = Visibility.Collapsed;

            // Hack to update hyperlink panel after column width change      
            DependencyPropertyDescriptor prop = DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.DataGridColumn.ActualWidthProperty, typeof(System.Windows.Controls.DataGridColumn));
            // AddValueChanged on the descriptor gives a callback whenever a column's ActualWidth
            // changes. The panel's fit depends on the sum of the column widths.
            foreach (var column in this.dataGrid.Columns) {
                prop.AddValueChanged(column, this.OnColumnWidthPropertyChanged);
            }

            MetricsUtilities.ReportFeatureUsage("MetricsWpfControl");
            // The returned task is discarded, so the constructor finishes before the configuration
            // has loaded.
            _ = this.InitializeAsync();
        }

        #region code taken from the MetricsDisoveryEventHandler

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        [SuppressMessage("Microsoft.Usage", "CA2200")]
        private async Task InitializeAsync()
        {
            try
            {
                // The subscription comes before the configuration await, so a solution update
                // raised during that wait already calls UpdateData.
                this.PostSharpWorkspace.SolutionUpdated += this.OnSolutionUpdated;

                 this.Configuration = await MetricsConfigurationViewModel.CreateAsync(ApplicationClosingCancellation.Token);
                this.DataContext = this;
                this.Visibility = Visibility.Visible;
                // Cleared only after Configuration is assigned, because the clipboard copy reads
                // Configuration once this flag is false.
                this.disabled = false;
                this.UpdateData();
            }
            catch (Exception e)
            {
                // Reports the failure under the control's name, then rethrows with the original
                // stack trace intact.
                new ExceptionReporter("MetricsControl").ReportException(e);
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the grid rows from the workspace's current solution. Dispatched marshals the
        /// call onto the control's thread, so it can be invoked from the SolutionUpdated event.
        /// </summary>
        [Dispatched]
        [SuppressMessage("Microsoft.Design", "CA1031")]
        private void UpdateData()
        {
            PsSolutionInfo solution = this.PostSharpWorkspace.Solution;
            if (solution == null)
            {
                // Clears the grid only; projectsViewModels and solutionViewModel keep their
                // previous values.
                this.dataGrid.ItemsSource = null;
                return;
            }

            // Each project target becomes a row. Targets with neither ratio are dropped, and the
            // rest are ordered by project name.
            AdvisableCollection<AbstractProjectViewModel> projects = solution.ProjectTargets
                .Select<PsProjectTargetInfo, AbstractProjectViewModel>(p => new ProjectViewModel(p))
                .Where(p => p.LinesOfCodeAvoidedRatio != null || p.LinesOfCodeSavedRatio != null)
                .OrderBy(p => p.ProjectName)
                .ToAdvisableCollection();           

            if (projects.Count > 0)
            {
                List<AbstractProjectViewModel> activeProjects = projects.Where(p => p.LinesOfCodeAvoidedRatio != null || p.LinesOfCodeSavedRatio != null).ToList();
                // A null count adds zero to the sum. For example, projects with 1000 and null
                // total lines give a solution total of 1000.
                this.solutionViewModel = new SolutionViewModel(
                    activeProjects.Sum(p => p.TotalLinesOfCode ?? 0.0),
                    activeProjects.Sum(p => p.LinesOfCodeAvoided ?? 0.0));               
                // Added after sorting, so the total row always stays last.
                projects.Add(this.solutionViewModel);
            }
            else
            {
                // This zero row is not shown in the grid, but it gives the ROI link defined
                // totals.
                this.solutionViewModel = new SolutionViewModel(0, 0);
            }

            this.projectsViewModels = projects;
            this.dataGrid.ItemsSource = projects;
        }

        private void OnSolutionUpdated(object sender, EventArgs e)
        {
            this.UpdateData();
        }

        #endregion

        private void OnHowHyperlinkClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                WebBrowser.OpenUrl(Links.MetricsHow, "Metrics");
            }
            catch (Exception ex)
            {
                new ExceptionReporter("MetricsControl").ReportException(ex);
                throw;
            }
        }

        private void OnRoiHyperlinkClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // The query carries the solution totals and the version of the assembly that
                // contains this control.
                WebBrowser.OpenUrl(
                    Links.MetricsRoi,
                    "Metrics",
                    $"total={this.solutionViewModel.TotalLinesOfCode}&avoided={this.solutionViewModel.LinesOfCodeAvoided}&version={this.GetType().Assembly.GetName().Version.ToString()}");
            }
            catch (Exception ex)
            {
                new ExceptionReporter("MetricsControl").ReportException(ex);
                throw;
            }
        }

        private void OnUserControlMouseEntered(object sender, MouseEventArgs e)
        {
            try
            {
                this.ComputeHyperlinksVisibility();
            }
            catch (Exception ex)
            {
                new ExceptionReporter("MetricsControl").ReportException(ex);
                throw;
            }
        }

        private void OnUserControlMouseLeaved(object sender, MouseEventArgs e)
        {
            try
            {
                this.ComputeHyperlinksVisibility();
            }
            catch (Exception ex)
            {
                new ExceptionReporter("MetricsControl").ReportException(ex);
                throw;
            }
        }

        private void OnUserControlSizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                this.ComputeHyperlinksVisibility();
            }
            catch (Exception ex)
            {
                new ExceptionReporter("MetricsControl").ReportException(ex);
                throw;
            }
        }

        private void OnColumnWidthPropertyChanged(object sender, EventArgs e)
        {
            try
            {
                this.ComputeHyperlinksVisibility();
            }
            catch (Exception ex)
            {
                new ExceptionReporter("MetricsControl").ReportException(ex);
                throw;
            }
        }

        /// <summary>
        /// The panel is visible only when the mouse is over the control, the solution has at least
        /// one project target, and the columns plus the panel fit strictly inside the control. For
        /// example, columns of 300 and 200 with a 150-wide panel need a control wider than 650. At
        /// exactly 650 the panel is hidden.
        /// </summary>
        private void ComputeHyperlinksVisibility()
        {
            if (this.disabled)
            {
                return;
            }

            // This checks the raw project target count, not the filtered rows in the grid.
            if (!this.IsMouseOver || this.PostSharpWorkspace.Solution == null || this.PostSharpWorkspace.Solution.ProjectTargets.Count == 0)
            {
                this.hyperlinksPanel.Visibility = Visibility.Hidden;
                return;
            }

            double dataGridWidth = this.dataGrid.Columns.Sum(c => c.ActualWidth);
            double hyperlinksPanelWidth = this.hyperlinksPanel.ActualWidth;

            if (dataGridWidth + hyperlinksPanelWidth < this.ActualWidth)
            {
                this.hyperlinksPanel.Visibility = Visibility.Visible;
            }
            else
            {
                this.hyperlinksPanel.Visibility = Visibility.Hidden;
            }
        }

        private void OnCopyToClipboardClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Usage is reported before the guard, so it is counted even when nothing is
                // copied.
                MetricsUtilities.ReportFeatureUsage("MetricsWpfControl.CopyToClipboard");

                if (this.disabled || this.projectsViewModels == null || this.projectsViewModels.Count == 0)
                {
                    return;
                }

                // Builds tab-separated text. The optional ratio columns follow the same
                // Configuration flags in the header and in every row, so the columns line up.
                StringBuilder sb = new StringBuilder();
                sb.Append("Project\t");
                sb.Append("Manual Lines of Code #\t");
                sb.Append("Saved Lines of Code #\t");

                if (this.Configuration.ShowAvoidedRatio)
                {
                    sb.Append("Avoided %\t");
                }

                if (this.Configuration.ShowSavedRatio)
                {
                    sb.Append("Saved %\t");
                }

                sb.AppendLine();

                foreach (AbstractProjectViewModel project in this.projectsViewModels)
                {
                    sb.Append(project.ProjectName);
                    sb.Append("\t");
                    // A null count is appended as empty text, which leaves an empty cell between
                    // the tabs.
                    sb.Append(project.TotalLinesOfCode);
                    sb.Append("\t");
                    sb.Append(project.LinesOfCodeAvoided);

                    if (this.Configuration.ShowAvoidedRatio)
                    {
                        sb.Append("\t");
                        sb.Append(project.LinesOfCodeAvoidedRatio);
                    }

                    if (this.Configuration.ShowSavedRatio)
                    {
                        sb.Append("\t");
                        sb.Append(project.LinesOfCodeSavedRatio);
                    }

                    sb.Append("\n");
                    sb.AppendLine();
                }

                Clipboard.SetText(sb.ToString());
            }
            catch (Exception ex)
            {
                new ExceptionReporter("MetricsControl").ReportException(ex);
                throw;
            }
        }
    }
}
