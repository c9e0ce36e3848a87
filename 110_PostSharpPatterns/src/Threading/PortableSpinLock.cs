/*
 * Struct wrapper that forwards entering, exiting and ownership checks to a contained SpinLock.
 */
using System.Threading;

namespace PostSharp.Patterns.Threading
{
  struct PortableSpinLock
  {
    /// <summary>
    /// SpinLock is a mutable struct, so a copied wrapper locks its own copy and excludes nothing.
    /// </summary>
    private SpinLock spinLock;

    public bool IsHeldByCurrentThread
    {
      get { return this.spinLock.IsHeldByCurrentThread; }
    }
    
    public void Enter(ref bool lockTaken)
    {
      this.spinLock.Enter(ref lockTaken);
    }

    public void Exit(bool useMemoryBarrier = false)
    {
      this.spinLock.Exit(useMemoryBarrier);
    }
  }
}
