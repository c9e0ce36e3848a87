/*
 * Binds objects to one thread. Each thread gets its own lazily created controller through a
 * thread-static field, and that controller records the thread it was created on. Acquire and
 * resume compare the current thread with that owner by reference. They throw
 * ThreadMismatchException only when ThreadingServices.AllowExceptions is set, and otherwise go on
 * to initialize the token. Release and suspend do nothing, and the async variants wrap the
 * synchronous outcome in an awaiter.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading.Models;
using PostSharp.Patterns.Threading.Primitives;
using System;

namespace PostSharp.Patterns.Threading.Controllers
{
  /// <summary>
  /// A concurrency controller for objects that are bound to the thread that created the controller.
  /// </summary>
  internal sealed class ThreadAffineController : ConcurrencyController
  {
    /// <summary>
    /// Being thread-static, this field gives threads A and B different controllers, so a controller
    /// obtained on a thread has that thread as OwnerThread.
    /// </summary>
    [ThreadStatic] private static ThreadAffineController instance;

    private ThreadAffineController() { }

    public ThreadInfo OwnerThread { get; } = ThreadInfo.GetCurrent();

    public static ThreadAffineController GetInstance()
    {
      return instance ?? (instance = new ThreadAffineController());
    }

    public override bool IsReadOnly => false;

    protected override void AcquireAccessCore(ObjectAccessLevel objectAccessLevel, ref ConcurrentAccessToken concurrentAccessToken)
    {
      // NoAccess requests skip the thread check and leave the token unchanged, so they succeed
      // from any thread.
      if (objectAccessLevel == ObjectAccessLevel.NoAccess)
        return;

      // With exceptions disabled, a foreign thread is not blocked here and its token is still
      // initialized.
      if (!ReferenceEquals(this.OwnerThread, ThreadInfo.GetCurrent()) && ThreadingServices.AllowExceptions)
        throw new ThreadMismatchException();

      concurrentAccessToken.Initialize(this, 0);
    }

    protected override ConcurrentAccessAwaiter AcquireAccessAsyncCore(ObjectAccessLevel objectAccessLevel)
    {
      var token = ConcurrentAccessToken.Null;
      // Reuses the synchronous check, so a NoAccess request yields an awaiter over the still-null
      // token.
      this.AcquireAccessCore(objectAccessLevel, ref token);
      return new ConcurrentAccessAwaiter(token);
    }

    protected override bool CheckAccessCore(ObjectAccessLevel objectAccessLevel)
    {
      // The requested level is ignored here: only the calling thread decides, whereas
      // AcquireAccessCore lets NoAccess through from any thread.
      return ReferenceEquals(this.OwnerThread, ThreadInfo.GetCurrent());
    }

    protected override void ResumeCore(ref ConcurrentAccessToken concurrentAccessToken)
    {
      if (!ReferenceEquals(this.OwnerThread, ThreadInfo.GetCurrent()) && ThreadingServices.AllowExceptions)
        throw new ThreadMismatchException();

      concurrentAccessToken.Initialize(this, 0);
    }

    /// <summary>
    /// Nothing is held per access, so there is nothing to release or suspend.
    /// </summary>
    protected override void ReleaseCore(ref ConcurrentAccessToken concurrentAccessToken)
    {
    }

    protected override void SuspendCore(ref ConcurrentAccessToken concurrentAccessToken)
    {
    }

    protected override ConcurrentAccessAwaiter ResumeAsyncCore(ConcurrentAccessToken concurrentAccessToken)
    {
      if (!ReferenceEquals(this.OwnerThread, ThreadInfo.GetCurrent()) && ThreadingServices.AllowExceptions)
        throw new ThreadMismatchException();

      concurrentAccessToken.Initialize(this, 0);
      return new ConcurrentAccessAwaiter(concurrentAccessToken);
    }

    protected override ConcurrentAccessAwaiter SuspendAsyncCore(ConcurrentAccessToken concurrentAccessToken)
    {
      return new ConcurrentAccessAwaiter(concurrentAccessToken);
    }

    protected override ConcurrentAccessAwaiter ReleaseAsyncCore(ConcurrentAccessToken concurrentAccessToken)
    {
      return new ConcurrentAccessAwaiter(concurrentAccessToken);
    }

    protected override Exception CreateException(ObjectAccessLevel objectAccessLevel)
    {
      return new ThreadMismatchException();
    }

    public override ThreadingModel ThreadingModel => ThreadingModels.ThreadAffine;

    public override bool IsSharable => true;
  }
}
