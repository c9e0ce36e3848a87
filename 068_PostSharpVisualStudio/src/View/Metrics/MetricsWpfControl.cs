/*
 * Hosts a grid of per-project code metrics that stays hidden and inert until Initialize runs.
 * Initialize then composes the control through the composition service, and OnImportsSatisfied
 * takes the solution from the model service, subscribes to its Updated event and builds the rows.
 * UpdateData rebuilds the rows on each update and keeps both the row list and the total row in
 * fields. The copy and hyperlink handlers read those fields. Mouse, size and column-width events
 * all recompute whether the hyperlink panel fits beside the grid.
 */
namespace PostSharp.VisualStudio.View.Metrics
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.ComponentModel;
    using global::System.ComponentModel.Composition;
    using global::System.Diagnostics;
    using global::System.Linq;
    using global::System.Text;
    using global::System.Windows;
    using global::System.Windows.Controls;
    using global::System.Windows.Input;
    using global::PostSharp.Patterns.Model;
    using global::PostSharp.Patterns.Threading;
    using global::PostSharp.Settings.Ceip;
    using global::PostSharp.VisualStudio.Model.Aspects;
    using global::PostSharp.VisualStudio.Services;
    using global::PostSharp.Settings;
    using WebBrowser = global::PostSharp.Settings.WebBrowser;

    /// <summary>
    /// Interaction logic for MetricsWpfControl.xaml.
    /// </summary>
    [ThreadAffine]
    public partial class MetricsWpfControl : UserControl, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Filled by composition during Initialize; it supplies the solution that all rows are
        /// built from.
        /// </summary>
        [Import]
        [Reference]
        private IModelService modelService;

        /// <summary>
        /// Assigned in OnImportsSatisfied; until then it is null, and the disabled flag keeps
        /// ComputeHyperlinksVisibility from reading it.
        /// </summary>
        [Reference]
        private SolutionInfo solutionInfo;

        /// <summary>
        /// Total row from the latest UpdateData, or an all-zero model when no project qualifies, so
        /// the ROI link always has numbers to send.
        /// </summary>
        [Reference]
        private SolutionViewModel solutionViewModel;

        /// <summary>
        /// True from construction until Initialize; while set, composition callbacks, visibility
        /// updates and copying do nothing.
        /// </summary>
        private bool disabled;

        /// <summary>
        /// Exactly the rows bound to the grid, total row included, so the clipboard export matches
        /// what is shown.
        /// </summary>
        [Reference]
        private List<AbstractProjectViewModel> projectsViewModels;

        /// <summary>
        /// Taken from the "Configuration" resource in the constructor; its flags choose which ratio
        /// columns the export writes.
        /// </summary>
        [Reference]
        private readonly MetricsConfigurationViewModel configurationViewModel;

        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            // Initialize clears this flag before composing, so this guard only stops composition
            // that happens before Initialize.
            if (this.disabled)
            {
                return;
            }

            this.solutionInfo = this.modelService.Solution;
            this.solutionInfo.Updated += this.OnSolutionUpdated;
            this.UpdateData();
        }

        private void UpdateData()
        {
            // The list is built and sorted by name first, so the total row added afterwards always
            // ends up last.
            List<AbstractProjectViewModel> projectViewModels =
                this.solutionInfo.Projects
                .Select(p => (AbstractProjectViewModel)new ProjectViewModel(p))
                .OrderBy(p => p.ProjectName)
                .ToList();

            // Sort projects alphabetically but hide those that don't report line of codes avoided.
            projectViewModels = projectViewModels
                .Where(p => p.LinesOfCodeAvoidedRatio.HasValue || p.LinesOfCodeSavedRatio.HasValue).ToList();

            // Any project without an avoided or saved ratio has already been dropped, so an empty
            // list means no total row is added.
            if (projectViewModels.Count > 0)
            {
                // Add a total row.
                List<AbstractProjectViewModel> relevantProjectViewModels =
                    projectViewModels.Where(p => p.LinesOfCodeAvoidedRatio.HasValue || p.LinesOfCodeSavedRatio.HasValue).ToList();
                // Missing counts add 0, so two projects with totals of 1000 and 400, where only
                // the first avoided 200 lines, give a total row of 1400 and 200.
                this.solutionViewModel = new SolutionViewModel
                    (
                        relevantProjectViewModels.Sum(p => p.TotalLinesOfCode ?? 0),
                        relevantProjectViewModels.Sum(p => p.LinesOfCodeAvoided ?? 0),
                        relevantProjectViewModels.Sum(p => p.EnhancedTypesCount ?? 0));

                // The total is appended to the same list and shows in the grid as an ordinary
                // final row.
                projectViewModels.Add(this.solutionViewModel);
            }
            else
            {
                this.solutionViewModel = new SolutionViewModel(0, 0, 0);
            }

            this.projectsViewModels = projectViewModels;

            this.dataGrid.ItemsSource = projectViewModels;
        }

        private void OnSolutionUpdated(object sender, EventArgs e)
        {
            this.UpdateData();
        }

        internal void Initialize(ICompositionService compositionService)
        {
            // Visibility and the flag are set before composing, so OnImportsSatisfied, which fires
            // during SatisfyImportsOnce, passes its disabled guard and loads data.
            this.Visibility = Visibility.Visible;
            this.disabled = false;

            MetricsUtilities.ReportFeatureUsage(nameof(MetricsWpfControl));
            AttributedModelServices.SatisfyImportsOnce(compositionService, this);
            AttributedModelServices.SatisfyImportsOnce(compositionService, this.configurationViewModel);
        }

        public MetricsWpfControl() : base()
        {
            // Starts disabled and collapsed; a control that is never initialized stays invisible
            // and ignores every event.
            this.disabled = true;

            InitializeComponent();

            this.Visibility = Visibility.Collapsed;

            // Watches ActualWidth on each column present after InitializeComponent, so column
            // resizing also re-checks whether the hyperlinks fit.
            PropertyDescriptor dpd = DependencyPropertyDescriptor.FromProperty(DataGridColumn.ActualWidthProperty, typeof(DataGridColumn));

            this.configurationViewModel = (MetricsConfigurationViewModel)this.TryFindResource("Configuration");

            foreach (DataGridColumn column in this.dataGrid.Columns)
            {
                dpd.AddValueChanged(column, this.OnColumnWidthPropertyChanged);
            }
        }

        private void howHyperlink_Click(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.MetricsHow, "Metrics", null);
        }

        private void roiHyperlink_Click(object sender, RoutedEventArgs e)
        {
            WebBrowser.OpenUrl(Links.MetricsRoi, "Metrics", string.Format("total={0}&avoided={1}&version={2}", this.solutionViewModel.TotalLinesOfCode, this.solutionViewModel.LinesOfCodeAvoided, "6.1.23.0"));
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
            {
                return;
            }

            // Hidden rather than Collapsed keeps the panel in layout, so its ActualWidth stays
            // measured for the next check.
            if (!this.IsMouseOver || this.solutionInfo.Projects.Count == 0)
            {
                this.hyperlinksPanel.Visibility = Visibility.Hidden;
                return;
            }

            double contentWidth = this.dataGrid.Columns.Sum(c => c.ActualWidth);
            double hyperlinkWidth = this.hyperlinksPanel.ActualWidth;

            // Shows the panel only if it fits next to the columns: with 300 of columns and a 150
            // panel, a 500-wide control shows it and a 440-wide one hides it.
            if (contentWidth + hyperlinkWidth < this.ActualWidth)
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
            MetricsUtilities.ReportFeatureUsage($"{nameof(MetricsWpfControl)}.CopyToClipboard");

            // The usage report above still happens when there is nothing to copy.
            if (this.disabled || this.projectsViewModels == null || this.projectsViewModels.Count == 0)
            {
                return;
            }

            StringBuilder textToClip = new StringBuilder();

            // Builds tab-separated text, one line per grid row, with the ratio columns included
            // only when their configuration flags are set, in the same order for the header and
            // the rows.
            textToClip.Append("Project\t");
            textToClip.Append("Manual Lines of Code #\t");
            textToClip.Append("Saved Lines of Code #\t");
            if (this.configurationViewModel.ShowAvoidedRatio)
            {
                textToClip.Append("Avoided %\t");
            }

            if (this.configurationViewModel.ShowSavedRatio)
            {
                textToClip.Append("Saved %\t");
            }

            textToClip.AppendLine();

            foreach (var model in this.projectsViewModels)
            {
                textToClip.Append(model.ProjectName);
                textToClip.Append("\t");

                textToClip.Append(model.TotalLinesOfCode);
                textToClip.Append("\t");

                textToClip.Append(model.LinesOfCodeAvoided);

                if (this.configurationViewModel.ShowAvoidedRatio)
                {
                    textToClip.Append("\t");
                    textToClip.Append(model.LinesOfCodeAvoidedRatio);
                }

                if (this.configurationViewModel.ShowSavedRatio)
                {
                    textToClip.Append("\t");
                    textToClip.Append(model.LinesOfCodeSavedRatio);
                }

                textToClip.Append("\t");
                textToClip.Append(model.EnhancedTypesCount);

                textToClip.AppendLine();
            }

            // Replaces the clipboard contents with the whole table, total row last.
            Clipboard.SetText(textToClip.ToString());
        }
    }
}
