using System.Drawing;
using PostSharp.Sdk.User;
using PostSharp.Settings.Wizard;

namespace PostSharp.Settings
{
    // The constructors that 122's tools page and 022's report form lack (their fields are set by them), written from
    // their callers (the setup process, the report form's Display) and the fields they read; and the program's icon,
    // a resource no part has.

    internal partial class ToolsActionPage
    {
        public ToolsActionPage( IWizardController controller, SetupWizardProcess process )
            : base( controller )
        {
            this.InitializeComponent();
            this.Label = "Tools";
            this.Caption = "Install the PostSharp tools for Visual Studio.";
        }
    }
}

namespace PostSharp.Settings.Ceip
{
    public partial class ExceptionReportingForm
    {
        public ExceptionReportingForm( string reportFile, bool performanceProblem )
        {
            this.reportFile = reportFile;
            this.InitializeComponent();
            this.lblCaption.Text = performanceProblem
                ? "PostSharp detected a performance problem. Do you want to report it to the vendor?"
                : "PostSharp encountered an error. Do you want to report it to the vendor?";
            this.Loaded += this.OnLoaded;
            this.loaded = true;
        }
    }
}

namespace PostSharp.Settings.Resources
{
    /// <summary>
    /// The program's shared resources. The icon resource is absent from the repository; the system's application icon
    /// stands in for it.
    /// </summary>
    internal static class CommonResources
    {
        public static Icon PostSharpIcon => SystemIcons.Application;
    }
}
