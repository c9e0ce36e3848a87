/*
 * Hosts a general options page whose three view models are built only after an asynchronously
 * initialized set of imported services is ready. The constructor disables the control and
 * schedules OnInitialized on the UI synchronization context. That callback creates the view
 * models, makes the control its own data context, enables it and loads the current settings.
 * OnApply and OnLoaded act only while the control is enabled, so they do nothing before
 * initialization finishes. A button handler clears the assistant visibility state and clears
 * AssistantsNotYetRestored, which OnLoaded sets back to true.
 */
using System.ComponentModel;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;
using System.Threading.Tasks;
using PostSharp.Patterns.Threading;
using System.Windows;
using System.Windows.Controls;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Assistant;

namespace PostSharp.VisualStudio.View.Options.General
{
    [NotifyPropertyChanged]
    [PostSharp.Patterns.Threading.ThreadAffine]
    public partial class GeneralOptionsControl : UserControl
    {
        [ThreadAffine]
        class ImportedServices : AsyncInitializedObject
        {
            [PostSharp.Patterns.Model.Reference]
            public IAssistantVisibilityManager AssistantVisibilityManager { get; private set; }
            [PostSharp.Patterns.Model.Reference]
            public IDebuggerOptions DebuggerOptions { get; private set; }
            [PostSharp.Patterns.Model.Reference]
            public IEditorOptions EditorOptions { get; private set; }
            [PostSharp.Patterns.Model.Reference]
            public IAdvancedOptions AdvancedOptions { get; private set; }
        }

        [Child]
        ImportedServices services;

        [Child]
        public DebuggingOptionsViewModel Debugging { get; private set; }
        [Child]
        public CodeEditorOptionsViewModel CodeEditor { get; private set; }
        [Child]
        public AdvancedOptionsViewModel Advanced { get; private set; }
        public bool AssistantsNotYetRestored { get; set; }

        public GeneralOptionsControl()
        {
            services = new ImportedServices();

            InitializeComponent();

            // Do not continue in design mode.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                return;

            // The continuation runs on the synchronization context captured here, so OnInitialized
            // can touch the control and its bindings from the thread that constructed it.
            services.WhenInitializedAsync().ContinueWith(OnInitialized, TaskScheduler.FromCurrentSynchronizationContext());
            // Stays disabled until OnInitialized re-enables it; this flag is what OnApply and
            // OnLoaded check before touching the view models.
            base.IsEnabled = false;
        }

        private void OnInitialized(System.Threading.Tasks.Task obj)
        {
            this.Debugging = new DebuggingOptionsViewModel(services.DebuggerOptions);
            this.CodeEditor = new CodeEditorOptionsViewModel(services.EditorOptions);
            this.Advanced = new AdvancedOptionsViewModel(services.AdvancedOptions);
            // Bindings in the markup resolve against this control's own properties, such as
            // Debugging and AssistantsNotYetRestored.
            this.DataContext = this;
            this.IsEnabled = true;

            this.OnLoaded();
        }

        public void OnApply()
        {
            if (this.IsEnabled)
            {
                this.Debugging.Apply();
                this.CodeEditor.Apply();
                this.Advanced.Apply();
            }
        }

        private void RestoreAssistants_Click(object sender, RoutedEventArgs e)
        {
            this.services.AssistantVisibilityManager.Clear();
            // Reset to true on the next OnLoaded while the control is enabled.
            this.AssistantsNotYetRestored = false;
        }

        internal void OnLoaded()
        {
            if (this.IsEnabled)
            {
                this.Debugging.LoadProperties();
                this.CodeEditor.LoadProperties();
                this.Advanced.LoadProperties();
                this.AssistantsNotYetRestored = true;
            }
        }
    }
}
