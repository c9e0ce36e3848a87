using PostSharp.Patterns.Threading;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.View.Options.General;
using PostSharp.VisualStudio.View.PropertyPages;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.View.AspectExplorer;
using PostSharp.VisualStudio.View.LearningHub;
using PostSharp.VisualStudio.View.Metrics;
using PostSharp.VisualStudio.View.Options;
using PostSharp.VisualStudio.View.Assistant;

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the 
    /// IVsPackage interface and uses the registration attributes defined in the framework to 
    /// register itself and its components with the shell. These attributes tell the pkgdef creation
    /// utility what data to put into .pkgdef file.
    /// </para>
    /// </remarks>
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration("#110", "#112", "6.7.7.0", IconResourceID = 400)] // Info on this package for Help/About
    [ProvideMenuResource(1000, 1)]
    [Guid("A3BC2802-87E4-4BFA-B3B4-169728639FB2")]
    [ProvideOptionPage(typeof(GeneralOptionsPage), "PostSharp", "General", 0, 0, true)]
    [ProvideOptionPage(typeof(CeipOptionsPage), "PostSharp", "Feedback", 0, 0, false)]
    [ProvideOptionPage(typeof(LicensingOptionsPage), "PostSharp", "License", 0, 0, false)]
    [ProvideOptionPage(typeof(CodeActionsPage), "PostSharp", "Code Actions", 0, 0, false)]
    [ProvideOptionPage(typeof(ProblemReportingOptionsPage), "PostSharp", "Error Reporting", 0, 0, false)]
    [ProvideOptionPage(typeof(CompiledImagesOptionsPage), "PostSharp", "Compiled Images", 0, 0, false)]
    [ProvideProfile(typeof(GeneralOptionsPage), "PostSharp", "General", 0, 0, true)]
    [ProvideAutoLoad("adfc4e64-0397-11d1-9f4e-00a0c911004f")]
    [ProvideObject(typeof(MainPropertyPage), RegisterUsing = RegistrationMethod.CodeBase)]
    [ProvideObject(typeof(GeneralSolutionOptionsPage), RegisterUsing = RegistrationMethod.CodeBase)]
    [ProvideLoadKey("Standard", "6.7.7.0", "PostSharp", "BrineMex", 1)]
    [ProvideToolWindow(typeof(AssistantToolWindow), Style = VsDockStyle.Float, Transient = true, MultiInstances = false, Window = "b1e99781-ab81-11d0-b683-00aa00a3ee26", Orientation = ToolWindowOrientation.Right)]
    [ProvideToolWindow(typeof(LearningHubToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}")]
    [ProvideToolWindow(typeof(MetricsToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "{4A9B7E51-AA16-11D0-A8C5-00A0C921A4D2}")]
    [ProvideToolWindow(typeof(AspectExplorerToolWindow), Style = VsDockStyle.Tabbed, MultiInstances = false, Window = "{B1E99781-AB81-11D0-B683-00AA00A3EE26}")]
    [Synchronized]
    [SuppressMessage("ReSharper", "RedundantTypeArgumentsOfMethod")]
    public sealed partial class PostSharpPackage : Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents, IAttachable
    {
        #region Menu handlers

        /// <summary>
        /// Shows the Aspect Explorer tool window.
        /// </summary>
        private async void ShowAspectExplorerActionMenuHandler(object sender, EventArgs e)
        {
            await (await toolWindowManager.GetValueAsync()).ShowToolWindowAsync<AspectExplorerToolWindow>();
        }

        /// <summary>
        /// Shows the Metrics tool window.
        /// </summary>
        private async void ShowMetricsActionMenuHandler(object sender, EventArgs e)
        {
            await (await toolWindowManager.GetValueAsync()).ShowToolWindowAsync<MetricsToolWindow>();
        }

        /// <summary>
        /// Shows the Learning Hub tool window.
        /// </summary>
        private async void ShowLearnToolboxActionMenuHandler(object sender, EventArgs e)
        {
            await (await toolWindowManager.GetValueAsync()).ShowToolWindowAsync<LearningHubToolWindow>();
        }
        
        #endregion
    }
}
