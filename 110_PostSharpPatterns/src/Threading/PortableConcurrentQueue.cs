/*
 * Subclass of ConcurrentQueue adding nothing beyond a parameterless constructor.
 */
using System.Collections.Concurrent;

namespace PostSharp.Patterns.Threading
{
  class PortableConcurrentQueue<T> : ConcurrentQueue<T>
  {
    public PortableConcurrentQueue()
    {
      
    }
  }
}
