/*
 * Routes each acquire, resume, suspend and release request either to an unchecked path or to the
 * abstract Core methods that subclasses implement. Unchecked tokens carry Flags equal to
 * uncheckedFlag; taking one calls uncheckedStateManager.Enter and giving it up calls Exit. While
 * that manager is active, checked acquisitions are skipped and CheckAccess succeeds. Diagnostics
 * counters change only after EnableDiagnostics, and WaitCookie and AwaitCookie time waits against
 * one shared static Stopwatch.
 */
using PostSharp.Patterns.Aggregation.Recipes;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading.Models;
using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.Threading;

namespace PostSharp.Patterns.Threading.Controllers
{
    internal abstract class ConcurrencyController : IConcurrencyController, IConcurrencyControllerStrategy, IConcurrencyControllerDiagnostics
    {
        /// <summary>
        /// IsUnchecked reads this manager, so each Enter on the unchecked path must be matched by
        /// an Exit from Suspend or Release, or checked acquisitions keep being skipped.
        /// </summary>
        private UncheckedStateManager uncheckedStateManager;

        /// <summary>
        /// Static, so one call to EnableDiagnostics turns on counting for every controller; nothing
        /// shown sets it back to false.
        /// </summary>
        private static bool areDiagnosticsEnabled;

        /// <summary>
        /// Cookies subtract two ElapsedTicks readings, so the recorded ticks are in
        /// Stopwatch.Frequency units rather than TimeSpan ticks.
        /// </summary>
        private static readonly Stopwatch stopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Counters are written only through Interlocked while diagnostics are on; the interface
        /// getters below read them without synchronization.
        /// </summary>
        private long waitingTicks;
        private long waits;
        private long acquisitions;
        private long awaitingTicks;
        private long awaits;

        /// <summary>
        /// Each public Resume, Suspend and Release variant tests token.Flags against this value
        /// first, so the Core methods never receive an unchecked token.
        /// </summary>
        private const short uncheckedFlag = -1;

        public abstract bool IsSharable { get; }

        public abstract bool IsReadOnly { get; }


        protected abstract bool CheckAccessCore( ObjectAccessLevel objectAccessLevel );

        protected abstract void AcquireAccessCore( ObjectAccessLevel objectAccessLevel, ref ConcurrentAccessToken concurrentAccessToken );

        protected abstract void ResumeCore( ref ConcurrentAccessToken token );

        protected abstract void SuspendCore( ref ConcurrentAccessToken token );

        protected abstract void ReleaseCore( ref ConcurrentAccessToken token );

        protected abstract ConcurrentAccessAwaiter AcquireAccessAsyncCore( ObjectAccessLevel objectAccessLevel );

        protected abstract ConcurrentAccessAwaiter ResumeAsyncCore( ConcurrentAccessToken token );

        protected abstract ConcurrentAccessAwaiter SuspendAsyncCore( ConcurrentAccessToken token );

        protected abstract ConcurrentAccessAwaiter ReleaseAsyncCore( ConcurrentAccessToken token );

        internal static void EnableDiagnostics()
        {
            areDiagnosticsEnabled = true;
        }

        public abstract ThreadingModel ThreadingModel { get; }

        /// <summary>
        /// Raised synchronously by WithWait just before a wait starts, and exposed only through the
        /// explicit IConcurrencyControllerDiagnostics.Waiting event.
        /// </summary>
        private event EventHandler waitingEvent;

        event EventHandler IConcurrencyControllerDiagnostics.Waiting
        {
            add
            {
                this.waitingEvent += value;
            }

            remove
            {
                this.waitingEvent -= value;
            }
        }

        long IConcurrencyControllerDiagnostics.Waits
        {
            get
            {
                return this.waits;
            }
        }

        long IConcurrencyControllerDiagnostics.WaitingTicks
        {
            get
            {
                return this.waitingTicks;
            }
        }

        long IConcurrencyControllerDiagnostics.Acquisitions
        {
            get
            {
                return this.acquisitions;
            }
        }

        
        long IConcurrencyControllerDiagnostics.Awaits
        {
            get
            {
                return this.awaits;
            }
        }

        long IConcurrencyControllerDiagnostics.AwaitingTicks
        {
            get
            {
                return this.awaitingTicks;
            }
        }

        /// <summary>
        /// Counts a created controller only if diagnostics were enabled before construction.
        /// </summary>
        protected ConcurrencyController()
        {
            if (areDiagnosticsEnabled)
            {
                Interlocked.Increment(ref ConcurrencyControllerCounters.ControllersCreated);
            }
        }

        /// <summary>
        /// The checks run in a fixed order: an explicit Unchecked request is honoured first;
        /// otherwise an active unchecked section makes the request a no-op; only then does
        /// AcquireAccessCore run. The acquisitions counter is bumped before any branch, so
        /// unchecked requests are counted as well.
        /// </summary>
        public void AcquireAccess(ObjectAccessLevel objectAccessLevel, ref ConcurrentAccessToken concurrentAccessToken)
        {
            if (areDiagnosticsEnabled)
            {
                Interlocked.Increment(ref this.acquisitions);
            }

            if (objectAccessLevel == ObjectAccessLevel.Unchecked)
            {
                this.AcquireUncheckedAccess(ref concurrentAccessToken);
                return;
            }
            else if ( this.IsUnchecked )
            {
                // For example, a Read request made while an unchecked section is active resets the
                // token and takes nothing from the subclass.
                concurrentAccessToken.Reset();
                return;
            }

            this.AcquireAccessCore(objectAccessLevel, ref concurrentAccessToken);
        }

        /// <summary>
        /// The token is stamped with uncheckedFlag so that a later Release or Suspend on it takes
        /// the Exit path instead of a Core method.
        /// </summary>
        private void AcquireUncheckedAccess( ref ConcurrentAccessToken concurrentAccessToken )
        {
            this.uncheckedStateManager.Enter();
            concurrentAccessToken.Initialize( this, uncheckedFlag );
        }

        private void ReleaseUncheckedAccess(ref ConcurrentAccessToken concurrentAccessToken)
        {
            this.uncheckedStateManager.Exit();
        }

        /// <summary>
        /// Same order of checks as AcquireAccess, but the acquisitions counter is not touched here.
        /// </summary>
        public ConcurrentAccessAwaiter AcquireAccessAsync(ObjectAccessLevel objectAccessLevel )
        {            
            if (objectAccessLevel == ObjectAccessLevel.Unchecked)
            {
                return this.AcquireUncheckedAccessAsync();
            }

            if (this.IsUnchecked)
            {
                // An awaiter over ConcurrentAccessToken.Null stands for an acquisition skipped
                // because an unchecked section is active.
                return new ConcurrentAccessAwaiter(ConcurrentAccessToken.Null);
            }
                        
            return this.AcquireAccessAsyncCore(objectAccessLevel);
        }

        /// <summary>
        /// Enter happens synchronously, before the awaiter is handed back, so the section is
        /// already active when the caller awaits.
        /// </summary>
        private ConcurrentAccessAwaiter AcquireUncheckedAccessAsync()
        {
            this.uncheckedStateManager.Enter();
            return new ConcurrentAccessAwaiter(ConcurrentAccessToken.Create(this, uncheckedFlag));
        }

        /// <summary>
        /// Short-circuits, so CheckAccessCore is not consulted at all while unchecked.
        /// </summary>
        public bool CheckAccess(ObjectAccessLevel objectAccessLevel)
        {
            return this.IsUnchecked || this.CheckAccessCore(objectAccessLevel);
        }

        protected virtual Exception CreateException( ObjectAccessLevel objectAccessLevel )
        {
            return new ThreadAccessException();
        }

        /// <summary>
        /// When ThreadingServices.AllowExceptions is false, a failed check returns silently instead
        /// of throwing.
        /// </summary>
        public void RequireAccess(ObjectAccessLevel objectAccessLevel)
        {
            if (!this.CheckAccess(objectAccessLevel))
            {
                if (ThreadingServices.AllowExceptions)
                {
                    throw this.CreateException(objectAccessLevel);
                }
            }
        }

        private bool IsUnchecked { get { return this.uncheckedStateManager.IsActive; } }


        /// <summary>
        /// A suspended unchecked token is resumed by entering the unchecked manager again and
        /// re-stamping the token, which matches the Exit done in Suspend.
        /// </summary>
        public void Resume(ref ConcurrentAccessToken token)
        {
            if (token.Flags == uncheckedFlag)
            {
                this.AcquireUncheckedAccess( ref token );
                return;
            }

            this.ResumeCore(ref token);
        }

        /// <summary>
        /// Async counterpart of Resume; an unchecked token yields a fresh token from
        /// AcquireUncheckedAccessAsync rather than the one passed in.
        /// </summary>
        public ConcurrentAccessAwaiter ResumeAsync(ConcurrentAccessToken token)
        {
            if (token.Flags == uncheckedFlag)
            {
                return this.AcquireUncheckedAccessAsync();
            }

            return this.ResumeAsyncCore(token);
        }

        public void Suspend(ref ConcurrentAccessToken token)
        {
            if (token.Flags == uncheckedFlag)
            {
                this.uncheckedStateManager.Exit();
                return;
            }
            this.SuspendCore(ref token);
        }

        /// <summary>
        /// The returned awaiter carries a Null token, because leaving an unchecked section needs no
        /// further work.
        /// </summary>
        public ConcurrentAccessAwaiter SuspendAsync(ConcurrentAccessToken token)
        {
            if (token.Flags == uncheckedFlag)
            {
                this.uncheckedStateManager.Exit();
                return new ConcurrentAccessAwaiter(ConcurrentAccessToken.Null);
            }

            return this.SuspendAsyncCore(token);
        }

        public void Release(ref ConcurrentAccessToken token)
        {
            if (token.Flags == uncheckedFlag)
            {
                this.ReleaseUncheckedAccess(ref token);
                return;
            }

            this.ReleaseCore(ref token);
        }

        public ConcurrentAccessAwaiter ReleaseAsync(ConcurrentAccessToken token)
        {
            if (token.Flags == uncheckedFlag)
            {
                this.uncheckedStateManager.Exit();
                return new ConcurrentAccessAwaiter(ConcurrentAccessToken.Null);
            }

            return this.ReleaseAsyncCore(token);
        }

        /// <summary>
        /// Meant for a using block: the Waiting event fires first, then the cookie's Dispose
        /// records the wait once it ends.
        /// </summary>
        internal WaitCookie WithWait()
        {    
            if ( this.waitingEvent != null )
            {
                this.waitingEvent(this, EventArgs.Empty);
            }

            return new WaitCookie( this );
        }

        /// <summary>
        /// A struct holding its start time and parent, so timing a wait costs no heap allocation.
        /// </summary>
        internal struct WaitCookie : IDisposable
        {
            private readonly long startTime;
            private readonly ConcurrencyController parent;

            public WaitCookie(ConcurrencyController parent)
            {
                this.parent = parent;
                if (areDiagnosticsEnabled)
                {
                    startTime = stopwatch.ElapsedTicks;
                }
                else
                {
                    this.startTime = 0;
                }
            }


            /// <summary>
            /// For example, a startTime of 1000 and an ElapsedTicks of 1500 at Dispose add 1 to
            /// waits and 500 to waitingTicks.
            /// </summary>
            public void Dispose()
            {
                if (areDiagnosticsEnabled)
                {
                    Interlocked.Increment(ref this.parent.waits);
                    Interlocked.Add(ref this.parent.waitingTicks, stopwatch.ElapsedTicks - this.startTime);
                }
            }
        }

        /// <summary>
        /// Same scheme as WaitCookie, but it feeds the awaits and awaitingTicks counters.
        /// </summary>
        internal struct AwaitCookie : IDisposable
        {
            private readonly long startTime;
            private readonly ConcurrencyController parent;

            public AwaitCookie(ConcurrencyController parent)
            {
                this.parent = parent;
                if (areDiagnosticsEnabled)
                {
                    startTime = stopwatch.ElapsedTicks;
                }
                else
                {
                    this.startTime = 0;
                }
            }


            public void Dispose()
            {
                if (areDiagnosticsEnabled)
                {
                    Interlocked.Increment(ref this.parent.awaits);
                    Interlocked.Add(ref this.parent.awaitingTicks, stopwatch.ElapsedTicks - this.startTime);
                }
            }
        }
    }
}
