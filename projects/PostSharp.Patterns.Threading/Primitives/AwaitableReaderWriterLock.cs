/*
 * Implements a reader-writer lock whose whole state is guarded by one monitor: reader counts per
 * holder, the upgradeable and write owners with their recursion counts, and a FIFO queue of
 * waiters. Every entry goes through EnterOrQueue, which checks recursion and then either grants at
 * once when IsGrantable allows or queues a Waiter. Synchronous callers block on the waiter's task,
 * TryEnter removes the waiter again on timeout, and EnterAsync wraps it in an Awaiter. Every exit
 * updates the counts, lets the flow drop its holder and runs GrantWaiters under the monitor, then
 * completes the granted waiters' tasks after leaving it. A waiter is granted before its task
 * completes, so its lock is already counted when the waiting code resumes; an awaiting flow then
 * takes the lock over in TakeOwnership.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Patterns.Threading.Primitives
{
    /// <summary>
    /// A reader-writer lock (many readers, one upgradeable reader, one writer) whose read and upgradeable-read locks
    /// can also be awaited. Locks are held by the logical flow of execution rather than by a thread, so that an
    /// asynchronous method keeps its locks across awaits and can release them on another thread; tasks started by a
    /// holder share its locks. Waiters are served in arrival order, and a waiting writer holds back later readers.
    /// </summary>
    internal sealed class AwaitableReaderWriterLock
    {
        internal enum LockKind
        {
            Read,
            UpgradeableRead,
            Write
        }

        /// <summary>
        /// Identity of a logical flow of execution, kept in <see cref="currentHolder"/>.
        /// </summary>
        internal sealed class Holder
        {
        }

        /// <summary>
        /// A queued request; it is granted by GrantWaiters and only then signalled through
        /// Completion.
        /// </summary>
        internal sealed class Waiter
        {
            public readonly LockKind Kind;
            /// <summary>
            /// Not readonly: TakeOwnership moves it to the holder of the flow that resumes.
            /// </summary>
            public Holder Owner;
            /// <summary>
            /// Continuations run asynchronously, so TrySetResult in Complete never runs an awaiting
            /// method inline on the releasing thread.
            /// </summary>
            public readonly TaskCompletionSource<bool> Completion =
                new TaskCompletionSource<bool>( TaskCreationOptions.RunContinuationsAsynchronously );

            public Waiter( LockKind kind, Holder owner )
            {
                this.Kind = kind;
                this.Owner = owner;
            }
        }

        /// <summary>
        /// Guards every field below and the waiters list; nothing reads or writes them outside a
        /// lock on it.
        /// </summary>
        private readonly object sync = new object();
        /// <summary>
        /// Without recursion, CheckRecursion throws on the re-entries it lists instead of granting
        /// them.
        /// </summary>
        private readonly bool supportsRecursion;
        /// <summary>
        /// AsyncLocal, so a holder set in a flow is seen by the tasks and awaits that flow starts
        /// afterwards.
        /// </summary>
        private readonly AsyncLocal<Holder> currentHolder = new AsyncLocal<Holder>();
        /// <summary>
        /// Read count per holder. An entry is removed when its count falls to zero, so ContainsKey
        /// means that the holder holds a read lock.
        /// </summary>
        private readonly Dictionary<Holder, int> readersByHolder = new Dictionary<Holder, int>();
        private readonly LinkedList<Waiter> waiters = new LinkedList<Waiter>();
        /// <summary>
        /// Sum of the counts in readersByHolder; TakeOwnership moves counts between holders without
        /// changing it.
        /// </summary>
        private int readerCount;
        /// <summary>
        /// Null exactly when upgradeableCount is zero; upgradeableCount is the recursion depth of
        /// the owner.
        /// </summary>
        private Holder upgradeableOwner;
        private int upgradeableCount;
        /// <summary>
        /// Null exactly when writeCount is zero; for example, two nested entries give writeCount 2,
        /// and only the second exit clears the owner.
        /// </summary>
        private Holder writeOwner;
        private int writeCount;

        public AwaitableReaderWriterLock( LockRecursionPolicy recursionPolicy )
        {
            // Any other policy, including NoRecursion, disables recursion.
            this.supportsRecursion = recursionPolicy == LockRecursionPolicy.SupportsRecursion;
        }

        /// <summary>
        /// Gets the holder of the current flow, creating it on first use.
        /// </summary>
        private Holder CurrentHolder
        {
            get
            {
                // Per flow, so creating the holder needs no extra synchronization; callers still
                // hold sync while they use it.
                var holder = this.currentHolder.Value;
                if ( holder == null )
                {
                    holder = new Holder();
                    this.currentHolder.Value = holder;
                }

                return holder;
            }
        }

        public bool IsReadLockHeld
        {
            get
            {
                lock ( this.sync )
                {
                    // Reads the raw value instead of CurrentHolder so that a flow with no holder
                    // reports false without getting one.
                    var holder = this.currentHolder.Value;
                    return holder != null && this.readersByHolder.TryGetValue( holder, out var count ) && count > 0;
                }
            }
        }

        public bool IsUpgradeableReadLockHeld
        {
            get
            {
                lock ( this.sync )
                {
                    return this.upgradeableOwner != null && this.upgradeableOwner == this.currentHolder.Value;
                }
            }
        }

        public bool IsWriteLockHeld
        {
            get
            {
                lock ( this.sync )
                {
                    return this.writeOwner != null && this.writeOwner == this.currentHolder.Value;
                }
            }
        }

        public void EnterReadLock() => this.Enter( LockKind.Read );

        public bool TryEnterReadLock( int millisecondsTimeout ) => this.TryEnter( LockKind.Read, millisecondsTimeout );

        public void EnterUpgradeableReadLock() => this.Enter( LockKind.UpgradeableRead );

        public bool TryEnterUpgradeableReadLock( int millisecondsTimeout ) => this.TryEnter( LockKind.UpgradeableRead, millisecondsTimeout );

        public void EnterWriteLock() => this.Enter( LockKind.Write );

        public bool TryEnterWriteLock( int millisecondsTimeout ) => this.TryEnter( LockKind.Write, millisecondsTimeout );

        public Awaiter EnterReadLockAsync() => this.EnterAsync( LockKind.Read );

        public Awaiter EnterUpgradeableReadLockAsync() => this.EnterAsync( LockKind.UpgradeableRead );

        public void ExitReadLock()
        {
            List<Waiter> granted;
            lock ( this.sync )
            {
                // May create a holder for a flow that has none; such a flow then takes the branch
                // below.
                var holder = CurrentHolder;
                if ( !this.readersByHolder.TryGetValue( holder, out var count ) )
                {
                    // A read lock may be released by another flow than the one that holds it.
                    if ( this.readerCount == 0 )
                    {
                        throw new SynchronizationLockException( "The read lock is being released without being held." );
                    }

                    // The count is taken from whichever holder the dictionary enumerates first,
                    // and that holder's read is released.
                    using ( var enumerator = this.readersByHolder.Keys.GetEnumerator() )
                    {
                        enumerator.MoveNext();
                        holder = enumerator.Current;
                        count = this.readersByHolder[holder];
                    }
                }

                // Removing the entry at one, rather than storing zero, keeps ContainsKey meaning
                // "holds a read lock".
                if ( count == 1 )
                {
                    this.readersByHolder.Remove( holder );
                }
                else
                {
                    this.readersByHolder[holder] = count - 1;
                }

                this.readerCount--;
                // Must come before GrantWaiters only in the sense that both run under the same
                // lock; the holder is dropped once this flow holds nothing.
                this.ForgetFreeHolder();
                granted = this.GrantWaiters();
            }

            // Runs outside sync; the waiters in the list were already counted by Grant, so this
            // only wakes them.
            Complete( granted );
        }

        public void ExitUpgradeableReadLock()
        {
            List<Waiter> granted;
            lock ( this.sync )
            {
                // Only checks that the upgradeable lock is held by some flow, not which one, so
                // any flow can release it.
                if ( this.upgradeableOwner == null )
                {
                    throw new SynchronizationLockException( "The upgradeable read lock is being released without being held." );
                }

                // With recursion, each entry increments the count, so only the last exit frees the
                // lock for waiters.
                if ( --this.upgradeableCount == 0 )
                {
                    this.upgradeableOwner = null;
                }

                this.ForgetFreeHolder();
                granted = this.GrantWaiters();
            }

            Complete( granted );
        }

        public void ExitWriteLock()
        {
            List<Waiter> granted;
            lock ( this.sync )
            {
                if ( this.writeOwner == null )
                {
                    throw new SynchronizationLockException( "The write lock is being released without being held." );
                }

                if ( --this.writeCount == 0 )
                {
                    this.writeOwner = null;
                }

                this.ForgetFreeHolder();
                granted = this.GrantWaiters();
            }

            Complete( granted );
        }

        /// <summary>
        /// Lets the current flow forget its holder once it holds no lock, so that the threads and tasks it starts
        /// afterwards are other flows (they share its locks only while it holds them).
        /// </summary>
        private void ForgetFreeHolder()
        {
            // Raw value again, so that no holder is created just to be dropped; always called
            // under sync.
            var holder = this.currentHolder.Value;
            if ( holder != null && !this.readersByHolder.ContainsKey( holder ) && this.upgradeableOwner != holder && this.writeOwner != holder )
            {
                // The next CurrentHolder read in this flow creates a fresh holder, so code started
                // from now on does not share a holder with earlier work.
                this.currentHolder.Value = null;
            }
        }

        private void Enter( LockKind kind )
        {
            var waiter = this.EnterOrQueue( kind, true );
            // A null waiter means the lock was granted at once; otherwise the thread blocks until
            // GrantWaiters grants it.
            waiter?.Completion.Task.Wait();
        }

        private bool TryEnter( LockKind kind, int millisecondsTimeout )
        {
            // A zero timeout never queues: the waiter returned when the lock is busy is not in the
            // list, so there is nothing to remove.
            if ( millisecondsTimeout == 0 )
            {
                return this.EnterOrQueue( kind, false ) == null;
            }

            var waiter = this.EnterOrQueue( kind, true );
            if ( waiter == null )
            {
                return true;
            }

            // Task.Wait with Timeout.Infinite (-1) waits without end, like Enter.
            if ( waiter.Completion.Task.Wait( millisecondsTimeout ) )
            {
                return true;
            }

            List<Waiter> granted;
            lock ( this.sync )
            {
                if ( waiter.Completion.Task.IsCompleted )
                {
                    // Granted between the timeout and the lock.
                    return true;
                }

                // Removing this waiter can unblock those behind it, such as readers held back by a
                // waiting writer, so the queue is scanned again.
                this.waiters.Remove( waiter );
                granted = this.GrantWaiters();
            }

            Complete( granted );
            return false;
        }

        private Awaiter EnterAsync( LockKind kind )
        {
            // With a null waiter the Awaiter is already completed and the await continues without
            // suspending.
            return new Awaiter( this, this.EnterOrQueue( kind, true ) );
        }

        /// <summary>
        /// Takes the lock when it is free, otherwise queues a waiter (or returns a failed marker when <paramref name="queue"/>
        /// is <c>false</c>). Returns <c>null</c> when the lock was taken.
        /// </summary>
        private Waiter EnterOrQueue( LockKind kind, bool queue )
        {
            lock ( this.sync )
            {
                var holder = CurrentHolder;
                // Runs before the grant check, so a forbidden re-entry throws even when the lock
                // is free, instead of being granted or queued.
                this.CheckRecursion( kind, holder );

                // A new request passes isNewRequest true, so it cannot overtake the queued waiters
                // that IsGrantable checks for.
                if ( this.IsGrantable( kind, holder, true ) )
                {
                    this.Grant( kind, holder );
                    return null;
                }

                // Owner is the requesting flow's holder; an asynchronous caller may resume in
                // another flow, which TakeOwnership handles.
                var waiter = new Waiter( kind, holder );
                if ( queue )
                {
                    this.waiters.AddLast( waiter );
                }

                return waiter;
            }
        }

        private void CheckRecursion( LockKind kind, Holder holder )
        {
            if ( this.supportsRecursion )
            {
                return;
            }

            // Without recursion, a flow may still take a read lock while it holds the upgradeable
            // or write lock; only the cases below throw.
            var holdsRead = this.readersByHolder.ContainsKey( holder );

            switch ( kind )
            {
                case LockKind.Read:
                    if ( holdsRead )
                    {
                        throw new LockRecursionException( "Recursive read lock acquisitions are not allowed in this mode." );
                    }

                    break;

                case LockKind.UpgradeableRead:
                    if ( holdsRead || this.upgradeableOwner == holder || this.writeOwner == holder )
                    {
                        throw new LockRecursionException( "Recursive upgradeable lock acquisitions are not allowed in this mode." );
                    }

                    break;

                // Holding the upgradeable lock does not throw here: that is the upgrade path.
                case LockKind.Write:
                    if ( holdsRead )
                    {
                        throw new LockRecursionException( "Write lock may not be acquired with read lock held." );
                    }

                    if ( this.writeOwner == holder )
                    {
                        throw new LockRecursionException( "Recursive write lock acquisitions are not allowed in this mode." );
                    }

                    break;
            }
        }

        private bool IsGrantable( LockKind kind, Holder holder, bool isNewRequest )
        {
            // Another flow's write lock blocks every kind; only the writer itself gets past this
            // check.
            if ( this.writeOwner != null && this.writeOwner != holder )
            {
                return false;
            }

            switch ( kind )
            {
                case LockKind.Read:
                    // A waiting writer holds back new readers.
                    return this.writeOwner == null && !( isNewRequest && this.HasWaitingWriter() );

                // A new upgradeable request waits whenever any waiter is queued, whatever its
                // kind, so it keeps strict arrival order.
                case LockKind.UpgradeableRead:
                    return ( this.upgradeableOwner == null || this.upgradeableOwner == holder ) &&
                           !( isNewRequest && this.waiters.Count > 0 );

                // Example: flow U holds the upgradeable lock, readerCount is 0, and a writer W is
                // queued. U's write request is granted at once, while a new write request from
                // another flow waits behind W and for U.
                default:
                    // The holder of the upgradeable lock upgrades before the writers that wait for it.
                    return this.readerCount == 0 &&
                           ( this.upgradeableOwner == null || this.upgradeableOwner == holder ) &&
                           !( isNewRequest && this.upgradeableOwner != holder && this.HasWaitingWriter() );
            }
        }

        /// <summary>
        /// Linear scan over the queue; it runs only for new read and write requests.
        /// </summary>
        private bool HasWaitingWriter()
        {
            foreach ( var waiter in this.waiters )
            {
                if ( waiter.Kind == LockKind.Write )
                {
                    return true;
                }
            }

            return false;
        }

        private void Grant( LockKind kind, Holder holder )
        {
            switch ( kind )
            {
                case LockKind.Read:
                    // TryGetValue leaves count at 0 for a new holder, so the first read stores 1.
                    this.readersByHolder.TryGetValue( holder, out var count );
                    this.readersByHolder[holder] = count + 1;
                    this.readerCount++;
                    break;

                case LockKind.UpgradeableRead:
                    this.upgradeableOwner = holder;
                    this.upgradeableCount++;
                    break;

                default:
                    this.writeOwner = holder;
                    this.writeCount++;
                    break;
            }
        }

        /// <summary>
        /// Grants the queued waiters that can go, in arrival order; a writer that cannot go yet stops the scan.
        /// </summary>
        private List<Waiter> GrantWaiters()
        {
            // Allocated only when something is granted; Complete accepts null.
            List<Waiter> granted = null;

            var node = this.waiters.First;
            while ( node != null )
            {
                // Saved before Remove detaches the node.
                var next = node.Next;
                var waiter = node.Value;

                // Queued requests pass isNewRequest false, so a reader already in the queue is not
                // held back again by writers queued behind it.
                if ( this.IsGrantable( waiter.Kind, waiter.Owner, false ) )
                {
                    this.Grant( waiter.Kind, waiter.Owner );
                    this.waiters.Remove( node );
                    ( granted ?? ( granted = new List<Waiter>() ) ).Add( waiter );
                }
                else if ( waiter.Kind == LockKind.Write &&
                          ( this.upgradeableOwner == null || this.upgradeableOwner == waiter.Owner ) )
                {
                    // A writer that waits only for readers holds back the waiters behind it.
                    break;
                }

                node = next;
            }

            return granted;
        }

        private static void Complete( List<Waiter> granted )
        {
            if ( granted == null )
            {
                return;
            }

            foreach ( var waiter in granted )
            {
                // TrySetResult rather than SetResult, so completion is tolerant of a task that is
                // already completed.
                waiter.Completion.TrySetResult( true );
            }
        }

        /// <summary>
        /// Moves the lock of a waiter granted to an asynchronous caller to the flow that resumes, when it is another one.
        /// </summary>
        private void TakeOwnership( Waiter waiter )
        {
            lock ( this.sync )
            {
                // May create a holder for the resuming flow when it has none yet.
                var holder = CurrentHolder;
                // Same flow, or ownership already taken by an earlier GetResult: nothing to move.
                if ( waiter.Owner == holder )
                {
                    return;
                }

                switch ( waiter.Kind )
                {
                    case LockKind.Read:
                        // One read is moved from the requesting holder to the resuming one;
                        // readerCount is unchanged. If the requesting holder no longer has a
                        // count, nothing moves.
                        if ( this.readersByHolder.TryGetValue( waiter.Owner, out var count ) )
                        {
                            if ( count == 1 )
                            {
                                this.readersByHolder.Remove( waiter.Owner );
                            }
                            else
                            {
                                this.readersByHolder[waiter.Owner] = count - 1;
                            }

                            this.readersByHolder.TryGetValue( holder, out count );
                            this.readersByHolder[holder] = count + 1;
                        }

                        break;

                    case LockKind.UpgradeableRead:
                        if ( this.upgradeableOwner == waiter.Owner )
                        {
                            this.upgradeableOwner = holder;
                        }

                        break;
                }

                // Updated so that a repeated GetResult sees the same holder and returns.
                waiter.Owner = holder;
            }
        }

        /// <summary>
        /// Awaits a lock requested asynchronously.
        /// </summary>
        public struct Awaiter : ICriticalNotifyCompletion
        {
            private readonly AwaitableReaderWriterLock owner;
            private readonly Waiter waiter;

            internal Awaiter( AwaitableReaderWriterLock owner, Waiter waiter )
            {
                this.owner = owner;
                this.waiter = waiter;
            }

            /// <summary>
            /// A null waiter means the lock was taken synchronously in EnterOrQueue.
            /// </summary>
            public bool IsCompleted => this.waiter == null || this.waiter.Completion.Task.IsCompleted;

            public void GetResult()
            {
                if ( this.waiter != null )
                {
                    // Already completed when reached through await; a direct call blocks until the
                    // waiter is granted.
                    this.waiter.Completion.Task.Wait();
                    // GetResult runs in the flow that resumes after the await, so the lock is
                    // recorded under that flow's holder.
                    this.owner.TakeOwnership( this.waiter );
                }
            }

            public void OnCompleted( Action continuation )
            {
                if ( this.waiter == null )
                {
                    continuation();
                }
                else
                {
                    // The task awaiter captures the execution context, so the continuation runs
                    // with the awaiting flow's AsyncLocal values.
                    this.waiter.Completion.Task.GetAwaiter().OnCompleted( continuation );
                }
            }

            public void UnsafeOnCompleted( Action continuation )
            {
                if ( this.waiter == null )
                {
                    continuation();
                }
                else
                {
                    // Unlike OnCompleted, this does not flow the execution context; the async
                    // machinery that calls it restores the context itself.
                    this.waiter.Completion.Task.GetAwaiter().UnsafeOnCompleted( continuation );
                }
            }
        }
    }
}
