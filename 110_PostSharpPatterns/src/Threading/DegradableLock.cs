/*
 * Reader-writer lock that adds nothing to ReaderWriterLockSlim; its constructor keeps the base
 * default, which disallows recursive acquisition.
 */
using System.Threading;

namespace PostSharp.Patterns.Threading
{
    internal class DegradableLock : ReaderWriterLockSlim
    {
        public DegradableLock()
        {
        }
    }
}
