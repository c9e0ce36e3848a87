/*
 * Holds a ReaderWriterLockSlim that lets a thread re-enter a lock it already holds, and exposes it
 * only inside this assembly.
 */
using System.Threading;

namespace PostSharp.Patterns.Threading
{
    public class PortableReaderWriterLock
    {
        private readonly ReaderWriterLockSlim impl;

        public PortableReaderWriterLock()
        {
            this.impl = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        }

        internal ReaderWriterLockSlim Implementation
        {
            get { return this.impl; }
        }
    }
}
