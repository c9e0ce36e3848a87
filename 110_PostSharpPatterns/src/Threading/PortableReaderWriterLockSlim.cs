/*
 * Subclass of ReaderWriterLockSlim adding no behaviour, with constructors for the default and an
 * explicit lock recursion policy.
 */
using System.Threading;

namespace PostSharp.Patterns.Threading
{
  class PortableReaderWriterLockSlim : ReaderWriterLockSlim
  {
    public PortableReaderWriterLockSlim()
    {

    }

    public PortableReaderWriterLockSlim(LockRecursionPolicy recursionPolicy) : base(recursionPolicy)
    {

    }
  }
}
