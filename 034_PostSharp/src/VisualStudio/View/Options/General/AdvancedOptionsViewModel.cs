/*
 * Shows the advanced options on an options page: the constructor takes the object returned by
 * GetEditable, copies its log flag and symbol-file delay into bindable properties, and reloads
 * them whenever that object raises Changed; Apply writes the properties back and saves.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.View.Options.General
{
    [NotifyPropertyChanged]
    [ThreadAffine]
    public class AdvancedOptionsViewModel
    {
        [Reference]
        private readonly IAdvancedOptions advancedOptions;

        public bool ProduceLogFile { get; set; }
        public string QuietPeriodAfterBuild { get; set; }

        public void LoadProperties()
        {
            this.ProduceLogFile = this.advancedOptions.LogEnabled;
            // The delay becomes text so the page can edit it as a string; Apply parses it back.
            this.QuietPeriodAfterBuild = this.advancedOptions.DelayAfterSymbolFileChanged.ToString();
        }

        internal void Apply()
        {
            // Text that isn't an int, e.g. "abc" or an empty string, is skipped and the stored
            // delay stays as it was, while the log flag is still written and saved.
            if (int.TryParse(this.QuietPeriodAfterBuild, out var quietPeriod))
            {
                this.advancedOptions.DelayAfterSymbolFileChanged = quietPeriod;
            }

            this.advancedOptions.LogEnabled = this.ProduceLogFile;
            this.advancedOptions.Save();
        }

        public AdvancedOptionsViewModel(IAdvancedOptions advancedOptions)
        {
            this.advancedOptions = (IAdvancedOptions)advancedOptions.GetEditable();
            // Any later change to the options overwrites unsaved edits in the view model.
            this.advancedOptions.Changed += (sender, args) => this.LoadProperties();
            this.LoadProperties();
        }
    }
}
