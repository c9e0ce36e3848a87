/*
 * Class wrapper around a SpinWait, so repeated SpinOnce calls share one backoff counter.
 */
using System.Threading;

namespace PostSharp.Patterns.Threading
{
  class PortableSpinWait
  {
    private SpinWait spinWait;

    public void SpinOnce()
    {
      this.spinWait.SpinOnce();
    }
  }
}
