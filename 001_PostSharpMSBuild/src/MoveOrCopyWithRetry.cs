/*
 * Base MSBuild task that moves or copies either one Source file to Destination, or each
 * SourceFiles item into DestinationFolder. Each transfer goes through IORetryUtility so locked
 * files are retried. Subclasses supply the verb for messages and the Do operation, and Source wins
 * when both inputs are set.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using PostSharp.Platform;
using PostSharp.Platform.Utilities;

namespace PostSharp.MSBuild;

public abstract class MoveOrCopyWithRetry : BaseTask, ICancelableTask
{
    private CancellationTokenSource? cancellationTokenSource;
    private readonly string verb;

    /// <summary>
    /// Performs the actual transfer; the retry loop calls it after the destination folder exists
    /// and any old destination file has been deleted.
    /// </summary>
    internal abstract void Do(string source, string destination);

    internal MoveOrCopyWithRetry(string verb)
    {
        // Both values are in milliseconds: warn after 100 ms of waiting and give up after 10 s,
        // unless other values are set.
        this.WarningTimeout = 100;
        this.Timeout = 10000;
        this.verb = verb;
    }

    public string? Source { get; set; }

    public ITaskItem[]? SourceFiles { get; set; }

    public string? Destination { get; set; }

    public ITaskItem? DestinationFolder { get; set; }

    public int Timeout { get; set; }

    public int WarningTimeout { get; set; }

    public override bool Execute()
    {
        bool DoWithRetry( string source, string destination )
        {
            return IORetryUtility
                .ProcessFile( source, destination, this.Do, this.verb + " " + source + " to " + destination,
                    TimeSpan.FromMilliseconds( this.Timeout ), TimeSpan.FromMilliseconds( this.WarningTimeout ),
                    this.Logger, this.cancellationTokenSource!.Token );
        }

        // Stored in the field so Cancel can signal the token that DoWithRetry passes to the retry
        // loop.
        var cancellationTokenSource = this.cancellationTokenSource = new CancellationTokenSource();

        using ( cancellationTokenSource )
        {
            if ( !string.IsNullOrEmpty( this.Source ) )
            {
                if ( string.IsNullOrEmpty( this.Destination ) )
                {
                    this.Log.LogError( "Property Destination should be set when Source is set." );

                    return false;
                }

                return DoWithRetry( this.Source, this.Destination );
            }
            else if ( this.SourceFiles != null )
            {
                if ( this.DestinationFolder == null ||
                     string.IsNullOrEmpty( this.DestinationFolder.ItemSpec ) )
                {
                    this.Log.LogError( "Property Destination should be set when Source is set." );

                    return false;
                }

                foreach ( var sourceFile in this.SourceFiles )
                {
                    var sourcePath = Path.GetFullPath( sourceFile.ItemSpec );
                    // Each file keeps its own name in the destination folder; for example,
                    // obj/a.dll copied into bin gives bin/a.dll. The loop stops at the first
                    // failure.
                    var destinationPath = Path.Combine( this.DestinationFolder.ItemSpec,
                        Path.GetFileName( sourcePath ) );

                    if ( !DoWithRetry( sourcePath, destinationPath ) )
                    {
                        return false;
                    }
                }
            }
        }

        // Also reached when neither Source nor SourceFiles is set, so an empty input succeeds
        // without doing anything.
        return true;
    }

    public void Cancel()
    {
        this.cancellationTokenSource!.Cancel();
    }
}
