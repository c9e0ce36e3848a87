/*
 * Stores project information keyed by project id and lets callers await a project that has not
 * been added yet. AddAndSignal wakes all current waiters by completing a one-shot signal, and each
 * waiter looks the project up again after every wake-up.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.Collections;
using Microsoft.VisualStudio.Shell.Interop;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
  public class ProjectInfoCollection : ConcurrentKeyedCollection<PsProjectId, PsProjectInfo>
  {
    protected override PsProjectId GetKeyForItem( PsProjectInfo item )
    {
      return item.Id;
    }

    public PsProjectInfo this[IVsHierarchy hierarchy] => this[new PsProjectId( hierarchy )];

    public PsProjectInfo this[[Required] EnvDTE.Project project]
    {
      get
      {
        return this[new PsProjectId( project )];
      }
    }

    private readonly SemaphoreSlim projectAddedSemaphore = new SemaphoreSlim( 0 );

    private TaskCompletionSource<bool> projectAddedSignal = new TaskCompletionSource<bool>( TaskCreationOptions.RunContinuationsAsynchronously );

    public void AddAndSignal( PsProjectInfo projectInfo )
    {
      this.Add( projectInfo );
      this.projectAddedSemaphore.Release();
      // Swap in a fresh signal before completing the old one, so woken waiters re-read an
      // uncompleted signal for the next add.
      Interlocked.Exchange( ref this.projectAddedSignal, new TaskCompletionSource<bool>( TaskCreationOptions.RunContinuationsAsynchronously ) ).TrySetResult( true );
    }

    public async ValueTask<PsProjectInfo> WaitForProjectInfoAsync( PsProjectId projectId, CancellationToken cancellationToken = default(CancellationToken) )
    {
      PsProjectInfo projectInfo;
      // Read before the lookup, so an add that happens between the lookup and the await still
      // completes this signal.
      var signal = Volatile.Read( ref this.projectAddedSignal );
      while ( (projectInfo = this[projectId]) == null )
      {
        // Sometimes, even when our solution is fully loaded, we try to ask for a project that does not exist.
        // Typically this is the test project that has been loaded after running the test.
        var completed = await Task.WhenAny( signal.Task, Task.Delay( TimeSpan.FromMinutes( 1 ), cancellationToken ) );
        // The delay won: either the token was cancelled, which throws OperationCanceledException,
        // or a full minute passed with no add.
        if ( completed != signal.Task )
        {
          cancellationToken.ThrowIfCancellationRequested();
          throw new AssertionFailedException( $"Failed to wait for project \"{projectId}\" to be loaded."  );
        }
        signal = Volatile.Read( ref this.projectAddedSignal );
      }

      return projectInfo;
    }
  }
}
