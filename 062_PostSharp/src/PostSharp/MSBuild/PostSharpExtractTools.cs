/*
 * MSBuild task that extracts build tools by passing its framework and directory to
 * BuildToolsHelper.Extract through an ExtractBuildSettingsProvider. Cancellation from MSBuild
 * reaches the extraction through a per-run token source. A resulting OperationCanceledException is
 * logged as an error and the task fails.
 */
using PostSharp.Compiler.Client;
using Microsoft.Build.Framework;
using System;
using System.Threading;
using NuGet.Frameworks;
using PostSharp.Compiler;

namespace PostSharp.MSBuild;

public class PostSharpExtractTools : BaseTask, ICancelableTask
{
    private CancellationTokenSource? cancellationTokenSource;

    [Required]
    public string ToolsFramework { get; set; }

    [Required]
    public string ToolsDirectory { get; set; }

    public override bool Execute()
    {
        this.cancellationTokenSource = new CancellationTokenSource();

        try
        {
            // NuGetFramework.Parse turns the ToolsFramework string into the framework object that
            // the provider exposes.
            BuildToolsHelper buildToolsHelper =
                new BuildToolsHelper(
                    new ExtractBuildSettingsProvider(
                        this.Logger,
                        NuGetFramework.Parse( this.ToolsFramework ),
                        this.ToolsDirectory )
                );

            return buildToolsHelper.Extract( this.cancellationTokenSource.Token );
        }
        catch ( OperationCanceledException )
        {
            this.Log.LogError( "The task was canceled by the user." );

            return false;
        }
        finally
        {
            this.cancellationTokenSource?.Dispose();
        }
    }

    public void Cancel()
    {
        this.cancellationTokenSource?.Cancel();
    }
}
