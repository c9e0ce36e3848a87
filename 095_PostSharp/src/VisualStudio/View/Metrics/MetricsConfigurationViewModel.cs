/*
 * Exposes two metrics display toggles as bindable properties. Once MEF has supplied the options
 * service, OnImportsSatisfied copies the stored values into the backing fields, and each setter
 * updates its field and then saves the new value to the options right away.
 */
namespace PostSharp.VisualStudio.View.Metrics
{
    using System.ComponentModel.Composition;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Services.Configuration;

    [NotifyPropertyChanged]
    [ThreadAffine]
    public class MetricsConfigurationViewModel : IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Filled in by MEF composition; both setters and OnImportsSatisfied read MetricsOptions
        /// through it.
        /// </summary>
        [Import, Reference] private IOptionsService optionService;

        private bool showAvoidedRatio;

        private bool showSavedRatio;

        public bool ShowAvoidedRatio
        {
            get => this.showAvoidedRatio;
            set
            {
                this.showAvoidedRatio = value;
                // The change goes through the editable object returned by GetEditable, cast to
                // IMetricsOptions, and Save then stores it.
                var options = (IMetricsOptions) this.optionService.MetricsOptions.GetEditable();
                options.ShowAvoidedRatio = value;
                options.Save();
            }
        }

        public bool ShowSavedRatio
        {
            get => this.showSavedRatio;
            set
            {
                this.showSavedRatio = value;
                var options = (IMetricsOptions) this.optionService.MetricsOptions.GetEditable();
                options.ShowSavedRatio = value;
                options.Save();
            }
        }

        /// <summary>
        /// Until this runs, both fields keep their default of false; it only reads the stored
        /// values and writes nothing back.
        /// </summary>
        void IPartImportsSatisfiedNotification.OnImportsSatisfied()
        {
            this.showAvoidedRatio = this.optionService.MetricsOptions.ShowAvoidedRatio;
            this.showSavedRatio = this.optionService.MetricsOptions.ShowSavedRatio;
        }
    }
}
