using System;
using System.Threading;
using PostSharp.Patterns.Utilities;
using PostSharp.Patterns.Threading.Primitives;

namespace PostSharp.Patterns.Threading
{
    internal struct SpinReaderWriterLock
    {
        // 0: unused
        //+N: N readers are using the lock
        //-1: a writer is using the lock

        // Note that we do not use another field for worker writer because it is not necessary: concurrent writers would find
        // that the value is -1 and would wait. As soon as the first writer obtains the lock, subsequent writers 
        // typically spin in a kernel-bound loop with LockCmpxchg, while the wait on monitor is used only by the first writer.

        private volatile int status;
        private const int lockedStatus = -1;
        private const int unusedStatus = 0;
        private const int firstReaderStatus = 1;

        public void AcquireReaderLock()
        {

            PortableSpinWait wait = new PortableSpinWait();

            while (true)
            {
                int s = this.status;

                // Check that the lock is not acquired for writing and increment the counter.
                if (s >= unusedStatus && Interlocked.CompareExchange(ref this.status, s + 1, s) == s)
                    break;

                wait.SpinOnce();

            }
        }

        public void ForceAcquireWriter()
        {
            this.status = lockedStatus;

            PortableThreadingApi.MemoryBarrier();
        }

        public void ReleaseReaderLock()
        {

            PortableSpinWait wait = new PortableSpinWait();

            while (true)
            {
                int s = this.status;

                // Here we cannot fail if the lock is in unused state, because we are releasing, thus acquisition must have succeeded before.
                if (s <= unusedStatus)
                    throw new InvalidOperationException();

                if (Interlocked.CompareExchange(ref this.status, s - 1, s) == s)
                    break;

                wait.SpinOnce();
            }


        }

        public bool TryAcquireWriterLock(bool waitForReader, bool waitForWriter)
        {
            PortableSpinWait wait = new PortableSpinWait();

            while (true)
            {
                // Save the current states. 
                int s = this.status;

                if (s == unusedStatus)
                {
                    // Currently unused, so we can acquire the lock.
                    if (Interlocked.CompareExchange(ref status, lockedStatus, s) == s)
                        return true;
                }
                else if (s >= firstReaderStatus)
                {
                    // Someone is using the lock for reading.
                    if (waitForReader)
                    {
                        // Spin until what was the state does not change any more.
                    }
                    else
                    {
                        // We cannot acquire the lock but we should not wait.
                        return false;
                    }
                }
                else if (s <= lockedStatus)
                {
                    // Someone is using the lock for writing.
                    if (waitForWriter)
                    {
                        // Spin until what was the state does not change any more.
                    }
                    else
                    {
                        // We cannot acquire the lock but we should not wait.
                        return false;

                    }
                }

                wait.SpinOnce();
            }
        }

        public void AcquireWriterLock()
        {
            this.TryAcquireWriterLock(true, true);
        }

        public void ReleaseWriterLock()
        {
            // We can only release if we have it.
            if (status != lockedStatus)
                throw new InvalidOperationException();

            // Put the unused status.
            this.status = unusedStatus;

            PortableThreadingApi.MemoryBarrier();
        }
    }
}
