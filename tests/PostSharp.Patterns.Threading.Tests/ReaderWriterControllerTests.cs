using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Patterns.Threading.Controllers;
using Xunit;

namespace PostSharp.Patterns.Threading.Tests
{
    // The controller of a [ReaderWriterSynchronized] object, called the way the woven entry points call it: acquire
    // access with a token, check the access on field writes, dispose the token on exit.
    public class ReaderWriterControllerTests
    {
        private static readonly TimeSpan timeout = TimeSpan.FromSeconds( 10 );

        [Fact]
        public void ReadsAreConcurrentAndWritesExclusive()
        {
            IConcurrencyController controller = new ReaderWriterSynchronizedController();

            // Two readers hold read access at the same time: each waits inside its read for the other to arrive.
            using ( var bothReading = new Barrier( 2 ) )
            {
                Action read = () =>
                {
                    var token = ConcurrentAccessToken.Null;
                    controller.AcquireAccess( ObjectAccessLevel.Read, ref token );
                    try
                    {
                        Assert.True( controller.CheckAccess( ObjectAccessLevel.Read ) );
                        Assert.True( bothReading.SignalAndWait( timeout ) );
                    }
                    finally
                    {
                        token.Dispose();
                    }
                };

                Task.WaitAll( Task.Run( read ), Task.Run( read ) );
            }

            // A reader waits while a writer (another caller) holds the object, and gets in once the writer leaves.
            var writerIn = new ManualResetEventSlim();
            var writerMayLeave = new ManualResetEventSlim();
            var writer = Task.Run( () =>
            {
                var token = ConcurrentAccessToken.Null;
                controller.AcquireAccess( ObjectAccessLevel.Write, ref token );
                Assert.True( controller.CheckAccess( ObjectAccessLevel.Write ) );
                writerIn.Set();
                writerMayLeave.Wait();
                token.Dispose();
            } );
            Assert.True( writerIn.Wait( timeout ) );
            Assert.False( controller.CheckAccess( ObjectAccessLevel.Write ) );

            var readerIn = new ManualResetEventSlim();
            var reader = Task.Run( () =>
            {
                var token = ConcurrentAccessToken.Null;
                controller.AcquireAccess( ObjectAccessLevel.Read, ref token );
                readerIn.Set();
                token.Dispose();
            } );

            Assert.False( readerIn.Wait( 200 ) );
            writerMayLeave.Set();
            Assert.True( readerIn.Wait( timeout ) );
            Assert.True( Task.WaitAll( new[] { writer, reader }, timeout ) );
        }

        [Fact]
        public void WriteWithoutLockThrowsThreadAccessException()
        {
            IConcurrencyController controller = new ReaderWriterSynchronizedController();

            var exception = Assert.Throws<ThreadAccessException>( () => controller.RequireAccess( ObjectAccessLevel.Write ) );
            Assert.Contains( "[Writer]", exception.Message );

            // A read lock does not allow writing either.
            var token = ConcurrentAccessToken.Null;
            controller.AcquireAccess( ObjectAccessLevel.Read, ref token );
            Assert.Throws<ThreadAccessException>( () => controller.RequireAccess( ObjectAccessLevel.Write ) );
            controller.RequireAccess( ObjectAccessLevel.Read );
            token.Dispose();

            controller.AcquireAccess( ObjectAccessLevel.Write, ref token );
            controller.RequireAccess( ObjectAccessLevel.Write );
            token.Dispose();
        }

        [Fact]
        public void NestedAccessIsReleasedByTheOutermostToken()
        {
            IConcurrencyController controller = new ReaderWriterSynchronizedController();

            var outer = ConcurrentAccessToken.Null;
            controller.AcquireAccess( ObjectAccessLevel.UpgradeableRead, ref outer );

            // A writer method called from an upgradeable reader upgrades, and goes back to upgradeable on exit.
            var inner = ConcurrentAccessToken.Null;
            controller.AcquireAccess( ObjectAccessLevel.Write, ref inner );
            Assert.True( controller.CheckAccess( ObjectAccessLevel.Write ) );
            inner.Dispose();
            Assert.False( controller.CheckAccess( ObjectAccessLevel.Write ) );
            Assert.True( controller.CheckAccess( ObjectAccessLevel.UpgradeableRead ) );

            // A reader method called from inside keeps the outer access.
            controller.AcquireAccess( ObjectAccessLevel.Read, ref inner );
            inner.Dispose();
            Assert.True( controller.CheckAccess( ObjectAccessLevel.Read ) );

            outer.Dispose();
            Assert.False( controller.CheckAccess( ObjectAccessLevel.Read ) );
        }

        [Fact]
        public async Task AsyncAccessIsKeptAcrossAwaits()
        {
            IConcurrencyController controller = new ReaderWriterSynchronizedController();

            // A writer method that awaits keeps its access and releases it after resuming on another thread.
            var writerIn = new TaskCompletionSource<bool>();
            var writerLeaving = false;
            var writer = Task.Run( async () =>
            {
                var token = ConcurrentAccessToken.Null;
                controller.AcquireAccess( ObjectAccessLevel.Write, ref token );
                writerIn.SetResult( true );
                await Task.Delay( 200 ).ConfigureAwait( false );
                Assert.True( controller.CheckAccess( ObjectAccessLevel.Write ) );
                writerLeaving = true;
                token.Dispose();
            } );

            await writerIn.Task;

            // An asynchronous reader waits for it, then holds read access after its own await.
            var readerToken = await controller.AcquireAccessAsync( ObjectAccessLevel.Read );
            Assert.True( writerLeaving );
            Assert.True( controller.CheckAccess( ObjectAccessLevel.Read ) );
            readerToken.Dispose();
            Assert.False( controller.CheckAccess( ObjectAccessLevel.Read ) );
            await writer;
        }

        [Fact]
        public void ThreadAffineObjectRefusesOtherThreads()
        {
            // Created on a thread of its own: a task waited on may run inline on the waiting thread.
            IConcurrencyController controller = null;
            var thread = new Thread( () => controller = ThreadAffineController.GetInstance() );
            thread.Start();
            thread.Join();

            var token = ConcurrentAccessToken.Null;
            Assert.Throws<ThreadMismatchException>( () => controller.AcquireAccess( ObjectAccessLevel.Write, ref token ) );
            Assert.Throws<ThreadMismatchException>( () => controller.RequireAccess( ObjectAccessLevel.Read ) );
        }
    }
}
