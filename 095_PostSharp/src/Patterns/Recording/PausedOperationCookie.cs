/*
 * Disposable token that resumes a paused composite operation on its recorder when it is disposed,
 * so a pause can be scoped by a using block. Disposing it twice throws.
 */
using System;
using PostSharp.Patterns.Recording.Operations;
using PostSharp.Patterns.Contracts;

namespace PostSharp.Patterns.Recording
{
    internal struct PausedOperationCookie : IDisposable
    {
      private readonly Recorder recorder;
      private readonly CompositeOperation pausedOperation;
      private bool disposed;

      public PausedOperationCookie(
        [Required] Recorder recorder,
        CompositeOperation pausedOperation )
      {
        // Zeroes every field, so disposed starts false before the two references are assigned.
        this = default;
        this.recorder = recorder;
        this.pausedOperation = pausedOperation;
      }

      public void Dispose()
      {
        if (disposed)
          throw new ObjectDisposedException(this.ToString());

        this.disposed = true;
        // A null paused operation leaves nothing to resume.
        if ( this.pausedOperation != null)
        this.recorder.ResumeOperation( this.pausedOperation );
      }
    }
}
