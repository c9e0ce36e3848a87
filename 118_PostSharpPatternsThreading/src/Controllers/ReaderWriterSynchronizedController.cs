/*
 * Guards an object with one awaitable reader-writer lock that does not allow recursion, so that
 * read, upgradeable-read and write access can be taken and given back by the base controller, both
 * blocking and awaitable. Each acquisition returns a token whose flags pack two actions: the low
 * four bits say what release or suspend must undo, and the high four bits say which acquire path
 * resume must run again. Nested requests on a thread that already holds enough of the lock get a
 * token whose release does nothing, since entering the lock a second time is not allowed. Write
 * access is always taken through the upgradeable-read lock, and yielding gives up only the write
 * part, which is entered again when the token is released.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading.Models;
using PostSharp.Patterns.Threading.Primitives;

namespace PostSharp.Patterns.Threading.Controllers
{
    internal sealed class ReaderWriterSynchronizedController : ConcurrencyController
    {
        /// <summary>
        /// Created with recursion off, so every acquire path first checks which mode this thread
        /// already holds instead of entering again.
        /// </summary>
        private readonly AwaitableReaderWriterLock @lock;

        /// <summary>
        /// Release actions, read with the low-nibble mask. Values 1 to 6 are the only ones
        /// ReleaseCore accepts.
        /// </summary>
        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onReleaseExitReadLock = 1;

        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onReleaseExitUpgradeableReadLock = 2;

        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onReleaseExitWriteLock = 3;

        /// <summary>
        /// Has the same effect in ReleaseCore as onReleaseReacquireWriteLock.
        /// </summary>
        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onReleaseEnterWriteLock = 0x4;

        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onReleaseReacquireWriteLock = 0x5;

        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onReleaseDoNothing = 0x6;

        /// <summary>
        /// Picks out the release action. For example, 0x23 &amp; 0x0f gives 3, which exits the
        /// write lock.
        /// </summary>
        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onReleaseMask = 0x0f;

        /// <summary>
        /// Resume actions sit in bits 4 to 7, so any one of them can be OR-ed with any release
        /// action without the two overlapping.
        /// </summary>
        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onResumeAcquireRead = 0x10;

        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onResumeAcquireWrite = 0x20;

        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onResumeAcquireUpgradeableRead = 0x30;

        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onResumeAcquireYield = 0x40;

        /// <summary>
        /// Picks out the resume action. For example, 0x23 &amp; 0xF0 gives 0x20, which acquires
        /// write again.
        /// </summary>
        [SuppressMessage( "ReSharper", "InconsistentNaming" )]
        private const short onResumeMask = unchecked((short) 0xF0);

        public ReaderWriterSynchronizedController(  )
        {
            this.@lock = new AwaitableReaderWriterLock( LockRecursionPolicy.NoRecursion );
        }

        public override bool IsSharable => true;

        public override bool IsReadOnly => false;

        /// <summary>
        /// The blocking path has no case for Inherited, so that level throws here; it is handled
        /// only by AcquireAccessAsyncCore.
        /// </summary>
        protected override void AcquireAccessCore( ObjectAccessLevel objectAccessLevel, ref ConcurrentAccessToken concurrentAccessToken )
        {
            switch (objectAccessLevel)
            {
                case ObjectAccessLevel.Read:
                    this.AcquireReadLock(ref concurrentAccessToken);
                    break;
                case ObjectAccessLevel.Write:
                    this.AcquireWriteLock(ref concurrentAccessToken);
                    break;
                case ObjectAccessLevel.UpgradeableRead:
                    this.AcquireUpgradeableReadLock(ref concurrentAccessToken);
                    break;
                case ObjectAccessLevel.Yielder:
                    this.AcquireYielderLock(ref concurrentAccessToken);
                    break;
                default:
                    throw new ArgumentOutOfRangeException( nameof(objectAccessLevel) );
            }
        }

        private void AcquireReadLock(ref ConcurrentAccessToken concurrentAccessToken)
        {
            // The thread already holds read or write, so access is reported without entering
            // again, and the release later leaves the outer hold alone.
            if (this.@lock.IsWriteLockHeld || this.@lock.IsReadLockHeld)
            {
                concurrentAccessToken.Initialize(this, (onResumeAcquireRead | onReleaseDoNothing));
                return;
            }

            // Tries a zero-timeout entry first. Only when that fails is the blocking entry made
            // inside the WithWait scope.
            if ( !this.@lock.TryEnterReadLock( 0 ) )
            {
                using ( this.WithWait() )
                {
                    this.@lock.EnterReadLock();
                }
            }

            // Flags 0x11: release exits the read lock, and resume takes read again.
            concurrentAccessToken.Initialize( this, (onReleaseExitReadLock | onResumeAcquireRead) );
        }

        private void AcquireWriteLock( ref ConcurrentAccessToken concurrentAccessToken )
        {
            // A thread that already holds write is only given a token, so the outer holder keeps
            // its lock.
            if ( this.@lock.IsWriteLockHeld )
            {
                concurrentAccessToken.Initialize(this, (onResumeAcquireWrite | onReleaseDoNothing));
                return;
            }

            // If the upgradeable-read lock is already held, this call only adds write on top, and
            // the release must leave the upgradeable lock to its outer owner.
            bool isPromotion = this.@lock.IsUpgradeableReadLockHeld;

            // Write is always entered through the upgradeable-read lock. That path is required to
            // upgrade and is where yielding later returns to.
            if ( !isPromotion && !this.@lock.TryEnterUpgradeableReadLock( 0 ) )
            {
                using ( this.WithWait() )
                {
                    this.@lock.EnterUpgradeableReadLock();
                }
            }

            if ( !this.@lock.TryEnterWriteLock( 0 ) )
            {
                using ( this.WithWait() )
                {
                    this.@lock.EnterWriteLock();
                }
            }

            // A fresh acquisition gets 0x22, whose release exits the upgradeable lock (and the
            // write lock with it). A promotion gets 0x23, whose release exits only write.
            concurrentAccessToken.Initialize( this, (short) ((isPromotion ? onReleaseExitWriteLock : onReleaseExitUpgradeableReadLock) | onResumeAcquireWrite) );

            return;
        }

        private void AcquireUpgradeableReadLock(ref ConcurrentAccessToken concurrentAccessToken)
        {
            // A nested upgradeable request is satisfied by the lock already held. Its release does
            // nothing.
            if ( this.@lock.IsUpgradeableReadLockHeld )
            {
                concurrentAccessToken.Initialize(this, (onResumeAcquireUpgradeableRead | onReleaseDoNothing));
                return;
            }

            if ( !this.@lock.TryEnterUpgradeableReadLock( 0 ) )
            {
                using ( this.WithWait() )
                {
                    this.@lock.EnterUpgradeableReadLock();
                }
            }
            // Flags 0x32: release exits the upgradeable lock, and resume takes it again.
            concurrentAccessToken.Initialize( this, (onReleaseExitUpgradeableReadLock | onResumeAcquireUpgradeableRead) );

            return;
        }

        /// <summary>
        /// Lets other threads in for a while. A writer drops back to upgradeable read, and a thread
        /// with no upgradeable lock falls back to plain read access.
        /// </summary>
        private void AcquireYielderLock( ref ConcurrentAccessToken concurrentAccessToken )
        {
            // The thread holds upgradeable read without write. There is nothing to give up, so the
            // token is reset and releasing it has no lock action.
            if ( this.@lock.IsUpgradeableReadLockHeld )
            {
                if ( this.@lock.IsWriteLockHeld )
                {
                    // Release the write lock and reacquire on Dispose.
                    this.ReleaseWriteLock();

                    // Flags 0x45: releasing the token enters write again, and resume repeats the
                    // yield.
                    concurrentAccessToken.Initialize( this, (onReleaseReacquireWriteLock | onResumeAcquireYield) );
                }
                else
                {
                    concurrentAccessToken.Reset();
                }
            }
            else
            {
                this.AcquireReadLock( ref concurrentAccessToken );
            }
        }

        /// <summary>
        /// Unlike the blocking path, this one also accepts Inherited.
        /// </summary>
        protected override ConcurrentAccessAwaiter AcquireAccessAsyncCore( ObjectAccessLevel objectAccessLevel )
        {
            switch (objectAccessLevel)
            {
                case ObjectAccessLevel.Read:
                    return this.AcquireReadLockAsync();

                case ObjectAccessLevel.Write:
                    return this.AcquireWriteLockAsync();

                case ObjectAccessLevel.UpgradeableRead:
                    return this.AcquireUpgradeableReadLockAsync();

                case ObjectAccessLevel.Yielder:
                    return this.AcquireYielderLockAsync();

                case ObjectAccessLevel.Inherited:
                    return this.CreateInheritedAccessTokenAsync();

                default:
                    throw new ArgumentOutOfRangeException( nameof(objectAccessLevel) );
            }
        }

        /// <summary>
        /// Same held-lock check as AcquireReadLock. The difference is that the lock entry itself is
        /// awaited, and the token is only built once it completes.
        /// </summary>
        private ConcurrentAccessAwaiter AcquireReadLockAsync()
        {
            if ( this.@lock.IsWriteLockHeld || this.@lock.IsReadLockHeld )
            {
                return new ConcurrentAccessAwaiter( ConcurrentAccessToken.Create( this, onResumeAcquireRead | onReleaseDoNothing ) );
            }
            else
            {
                var innerAwaiter = this.@lock.EnterReadLockAsync();
                return new ConcurrentAccessAwaiter( new EnterLockOperation( this, innerAwaiter, onReleaseExitReadLock | onResumeAcquireRead ) );
            }
        }

        /// <summary>
        /// Enters the locks on the blocking path and wraps the finished token, so the returned
        /// awaiter carries a token that is already built.
        /// </summary>
        private ConcurrentAccessAwaiter AcquireWriteLockAsync()
        {
            var token = ConcurrentAccessToken.Null;
            this.AcquireWriteLock(ref token);
            return new ConcurrentAccessAwaiter( token );
        }

        /// <summary>
        /// Same check as the blocking version; otherwise the entry is awaited through
        /// EnterLockOperation with flags 0x32.
        /// </summary>
        private ConcurrentAccessAwaiter AcquireUpgradeableReadLockAsync()
        {
            if ( this.@lock.IsUpgradeableReadLockHeld )
            {
                return new ConcurrentAccessAwaiter( ConcurrentAccessToken.Create( this, onResumeAcquireUpgradeableRead | onReleaseDoNothing ) );
            }
            else
            {
                var innerAwaiter = this.@lock.EnterUpgradeableReadLockAsync();
                return new ConcurrentAccessAwaiter( new EnterLockOperation( this, innerAwaiter, onReleaseExitUpgradeableReadLock | onResumeAcquireUpgradeableRead ) );
            }
        }

        /// <summary>
        /// Mirrors AcquireYielderLock, except that it returns Null where the blocking version
        /// resets the token.
        /// </summary>
        private ConcurrentAccessAwaiter AcquireYielderLockAsync()
        {
            if ( this.@lock.IsUpgradeableReadLockHeld )
            {
                if ( this.@lock.IsWriteLockHeld )
                {
                    // Release the write lock and reacquire on Dispose.
                    this.ReleaseWriteLock();

                    return new ConcurrentAccessAwaiter( ConcurrentAccessToken.Create( this, (onReleaseReacquireWriteLock | onResumeAcquireYield) ) );
                }
                else
                {
                    return new ConcurrentAccessAwaiter( ConcurrentAccessToken.Null );
                }
            }
            else
            {
                return this.AcquireReadLockAsync();
            }
        }

        /// <summary>
        /// Builds a token for the strongest mode this thread already holds, with a release that
        /// does nothing, so nested code shares the outer lock. When no mode is held, the token is
        /// returned without being initialized.
        /// </summary>
        private ConcurrentAccessAwaiter CreateInheritedAccessTokenAsync()
        {
            var token = new ConcurrentAccessToken();

            if (this.@lock.IsWriteLockHeld)
            {
                token.Initialize( this, onResumeAcquireWrite | onReleaseDoNothing );
            }
            else if (this.@lock.IsUpgradeableReadLockHeld)
            {
                token.Initialize( this, onResumeAcquireUpgradeableRead | onReleaseDoNothing );
            }
            else if (this.@lock.IsReadLockHeld)
            {
                token.Initialize( this, onResumeAcquireRead | onReleaseDoNothing );
            }

            return new ConcurrentAccessAwaiter( token );
        }

        /// <summary>
        /// Without write there is nothing to give up, so the token only records that resume should
        /// yield again. With write held, write is dropped and entered again when the token is
        /// released.
        /// </summary>
        public void YieldAccess( ref ConcurrentAccessToken concurrentAccessToken )
        {
            if ( !this.@lock.IsWriteLockHeld )
            {
                concurrentAccessToken.Initialize( this, onResumeAcquireYield | onReleaseDoNothing );
            }
            else
            {
                this.ReleaseWriteLock();
                concurrentAccessToken.Initialize( this, onReleaseReacquireWriteLock | onResumeAcquireYield );
            }
        }

        /// <summary>
        /// Each level is met by any stronger mode: read by read, upgradeable or write, and
        /// upgradeable read by upgradeable or write.
        /// </summary>
        protected override bool CheckAccessCore( ObjectAccessLevel objectAccessLevel )
        {
            switch (objectAccessLevel)
            {
                case ObjectAccessLevel.Read:
                    return this.@lock.IsReadLockHeld || this.@lock.IsUpgradeableReadLockHeld || this.@lock.IsWriteLockHeld;

                case ObjectAccessLevel.Write:
                    return this.@lock.IsWriteLockHeld;

                case ObjectAccessLevel.UpgradeableRead:
                    return this.@lock.IsUpgradeableReadLockHeld || this.@lock.IsWriteLockHeld;

                default:
                    throw new ArgumentOutOfRangeException( nameof(objectAccessLevel) );
            }
        }

        public override ThreadingModel ThreadingModel => ThreadingModels.ReaderWriterSynchronized;


        protected override void ReleaseCore( ref ConcurrentAccessToken token )
        {
            // Runs the action kept in the low nibble. Any value outside 1 to 6 reaches the
            // assertion.
            switch (token.Flags & onReleaseMask)
            {
                case onReleaseEnterWriteLock:
                    this.ReacquireWriteLock();
                    break;
                case onReleaseExitReadLock:
                    this.ReleaseReadLock();
                    break;
                case onReleaseExitUpgradeableReadLock:
                    this.ReleaseUpgradeableReaderLock();
                    break;
                case onReleaseExitWriteLock:
                    this.ReleaseWriteLock();
                    break;
                case onReleaseReacquireWriteLock:
                    this.ReacquireWriteLock();
                    break;
                case onReleaseDoNothing:
                    break;
                default:
                    throw new AssertionFailedException();
            }
        }

        /// <summary>
        /// Used after a yield dropped write while the upgradeable-read lock stayed held, so this
        /// upgrades again. It uses the same zero-timeout-then-wait pattern as the other entries.
        /// </summary>
        internal void ReacquireWriteLock()
        {
            if ( !this.@lock.TryEnterWriteLock( 0 ) )
            {
                using ( this.WithWait() )
                {
                    this.@lock.EnterWriteLock();
                }
            }
        }

        private void ReleaseReadLock()
        {
            @lock.ExitReadLock();
        }

        /// <summary>
        /// Exits write first if it is still held, because a non-promotion write token, 0x22, gives
        /// up both modes through this one call.
        /// </summary>
        private void ReleaseUpgradeableReaderLock()
        {
            if ( this.@lock.IsWriteLockHeld )
            {
                this.@lock.ExitWriteLock();
            }

            this.@lock.ExitUpgradeableReadLock();
        }

        private void ReleaseWriteLock()
        {
            this.@lock.ExitWriteLock();
        }

        /// <summary>
        /// Releases on the blocking path, then hands back an awaiter built from the token.
        /// </summary>
        protected override ConcurrentAccessAwaiter ReleaseAsyncCore( ConcurrentAccessToken token )
        {
            this.ReleaseCore( ref token );
            return new ConcurrentAccessAwaiter( token );
        }

        /// <summary>
        /// Runs the acquire path named by the high nibble. That path initializes the token again,
        /// so the release action can change; for example, a write resumed under an outer
        /// upgradeable lock gets 0x23.
        /// </summary>
        protected override void ResumeCore( ref ConcurrentAccessToken token )
        {
            switch (token.Flags & onResumeMask)
            {
                case onResumeAcquireRead:
                    this.AcquireReadLock( ref token );
                    break;
                case onResumeAcquireUpgradeableRead:
                    this.AcquireUpgradeableReadLock( ref token );
                    break;
                case onResumeAcquireWrite:
                    this.AcquireWriteLock( ref token );
                    break;
                case onResumeAcquireYield:
                    this.AcquireYielderLock( ref token );
                    break;
                default:
                    throw new AssertionFailedException();
            }
        }

        /// <summary>
        /// Async counterpart of ResumeCore. The acquire path is chosen by the same high nibble.
        /// </summary>
        protected override ConcurrentAccessAwaiter ResumeAsyncCore( ConcurrentAccessToken token )
        {
            switch (token.Flags & onResumeMask)
            {
                case onResumeAcquireRead:
                    return this.AcquireReadLockAsync();
                case onResumeAcquireUpgradeableRead:
                    return this.AcquireUpgradeableReadLockAsync();
                case onResumeAcquireWrite:
                    return this.AcquireWriteLockAsync();
                case onResumeAcquireYield:
                    return this.AcquireYielderLockAsync();
                default:
                    throw new AssertionFailedException();
            }
        }

        /// <summary>
        /// Suspending gives up exactly what a release would. Resume later acquires again from the
        /// high-nibble action.
        /// </summary>
        protected override void SuspendCore( ref ConcurrentAccessToken token )
        {
            this.ReleaseCore( ref token );
        }

        /// <summary>
        /// Names the attribute matching the requested level. Any other level gets a message listing
        /// all three attributes.
        /// </summary>
        protected override Exception CreateException( ObjectAccessLevel objectAccessLevel )
        {
            string requiredAttribute;
            switch (objectAccessLevel)
            {
                case ObjectAccessLevel.Read:
                    requiredAttribute = "the [Reader] custom attribute";
                    break;
                case ObjectAccessLevel.Write:
                    requiredAttribute = "the [Writer] custom attribute";
                    break;
                case ObjectAccessLevel.UpgradeableRead:
                    requiredAttribute = "the [UpgradeableReader] custom attribute";
                    break;
                default:
                    requiredAttribute = "the [Reader], [Writer] or [UpgradeableReader] custom attribute";
                    break;
            }

            return new ThreadAccessException(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "The current thread does not have the permission to access the object. Ensure the object entry point (i.e. the public/internal method or the delegate callback method) is annotated with {0}.",
                    requiredAttribute ) );
        }

        /// <summary>
        /// Suspends on the blocking path, then returns an awaiter built from the token.
        /// </summary>
        protected override ConcurrentAccessAwaiter SuspendAsyncCore( ConcurrentAccessToken token )
        {
            this.SuspendCore( ref token );
            return new ConcurrentAccessAwaiter( token );
        }

        /// <summary>
        /// Adapts the lock's awaiter to a concurrent-access operation. It turns the completed lock
        /// entry into a token carrying the flags chosen when the entry began.
        /// </summary>
        private sealed class EnterLockOperation : ConcurrentAccessOperation
        {
            private readonly ReaderWriterSynchronizedController owner;
            private AwaitableReaderWriterLock.Awaiter innerAwaiter;
            private readonly short flags;

            public EnterLockOperation( ReaderWriterSynchronizedController owner, AwaitableReaderWriterLock.Awaiter innerAwaiter, short flags )
            {
                this.owner = owner;
                this.innerAwaiter = innerAwaiter;
                this.flags = flags;
            }


            public override bool IsCompleted => this.innerAwaiter.IsCompleted;

            public override ConcurrentAccessToken GetResult()
            {
                // Called before the token is built, so any failure from the lock entry surfaces
                // here and no token is produced.
                this.innerAwaiter.GetResult();
                ConcurrentAccessToken token = new ConcurrentAccessToken();
                token.Initialize(this.owner, this.flags);
                return token;
            }

            /// <summary>
            /// Continuations are registered directly on the lock's awaiter, so they run when the
            /// lock entry completes.
            /// </summary>
            public override void OnCompleted( Action continuation )
            {
                this.innerAwaiter.OnCompleted(continuation);
            }

            public override void UnsafeOnCompleted( Action continuation )
            {
                this.innerAwaiter.UnsafeOnCompleted(continuation);
            }
        }
    }
}
