/*
 * Package handlers for adding PostSharp to the selected project and for reacting to an opened
 * solution, plus the delayed display of the learning hub tool window. Tool windows are reached
 * through the toolWindowManager async reference. The add action and the delayed display pass the
 * package DisposalToken so that disposal can stop them.
 */
using System;
using System.Windows;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Common;
using PostSharp.VisualStudio.Interop;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.View.Assistant;
using PostSharp.VisualStudio.View.LearningHub;
using PostSharp.VisualStudio.View.PropertyPages;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Package;

public sealed partial class PostSharpPackage : Microsoft.VisualStudio.Shell.Package, IVsShellPropertyEvents, IAttachable
{
#pragma warning disable VSTHRD100 // Avoid async void methods
    /// <summary>
    /// Reports the feature use, then does nothing when no project is selected. Otherwise it awaits
    /// the add-PostSharp service with DisposalToken, so disposing the package can cancel the
    /// operation.
    /// </summary>
    private async void AddPostSharpToProjectAction()
    {
        MetricsUtilities.ReportFeatureUsage( "AddPostSharpToProjectAction" );

        PsProjectInfo project = this.GetSelectedProject();

        if ( project == null )
        {
            return;
        }

        await this.services.AddPostSharpService.AddPostSharpAsync( project, this.DisposalToken );
    }
#pragma warning restore VSTHRD100 // Avoid async void methods

#pragma warning disable VSTHRD100 // Avoid async void methods
#pragma warning disable VSTHRD103 // Call async methods when in an async method
#pragma warning disable VSTHRD105 // Avoid method overloads that assume TaskScheduler.Current since we do not use TaskScheduler.Current
    /// <summary>
    /// Starts opening the learning tool window, then waits for the tool window manager and hides
    /// the assistant tool window. The hide task is started but not awaited.
    /// </summary>
    private async void OnSolutionOpened( object sender, EventArgs e )
    {
        this.StartOpenLearningToolWindow();

#pragma warning disable 4014
        (await this.toolWindowManager.GetValueAsync( default )).HideToolWindowAsync<AssistantToolWindow>();
#pragma warning restore 4014
    }
#pragma warning restore VSTHRD105 // Avoid method overloads that assume TaskScheduler.Current
#pragma warning restore VSTHRD103 // Call async methods when in an async method
#pragma warning restore VSTHRD100 // Avoid async void methods

    /// <summary>
    /// Waits five seconds before showing the learning hub. If the package is disposed during the
    /// wait, Task.Delay throws TaskCanceledException and the window is not shown.
    /// </summary>
    private async Task ShowLearningHubToolWindowAsync()
    {
        await Task.Delay( 5000, this.DisposalToken );
        await (await this.toolWindowManager.GetValueAsync( default )).ShowToolWindowAsync<LearningHubToolWindow>();
    }
}
