/*
 * Round-trips log files through the Frigate writer and reader. SampleLog.Write or LogFile.Create
 * produces a file in a per-test temporary folder, and LogFile.OpenReadOnly, the JSON serializer or
 * the indexed virtual enumerator reads it back for the asserts. Some tests shape the file at the
 * byte level, either by altering a written header or by filling a page to an exact byte count, to
 * reach the reader's refusal paths and the writer's out-of-room path. Pointer access to reserved
 * records makes those tests unsafe, and the open-descriptor test reads /proc/self/fd through libc
 * readlink, so it needs Linux.
 */
using Newtonsoft.Json.Linq;
using PostSharp.Frigate.Enumerators;
using PostSharp.Frigate.Enumerators.NodeMapping;
using PostSharp.Frigate.FileFormat;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Patterns.Formatters;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace PostSharp.Frigate.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor gives every test its own empty
    /// folder under the temp path, and Dispose deletes that folder with all its files.
    /// </summary>
    public sealed class LogFileTests : IDisposable
    {
        private readonly string directory = Path.Combine( Path.GetTempPath(), "frigate-tests-" + Guid.NewGuid().ToString( "N" ) );

        public LogFileTests() => Directory.CreateDirectory( this.directory );

        public void Dispose() => Directory.Delete( this.directory, true );

        private string NewPath( string name ) => Path.Combine( this.directory, name );

        [Fact]
        public void WrittenLogIsReadBack()
        {
            var path = this.NewPath( "sample.log" );
            SampleLog.Write( path );

            using ( var log = LogFile.OpenReadOnly( path ) )
            {
                var process = log.Process;
                Assert.Equal( "sample", process.Name.ToString() );
                Assert.Equal( "machine", process.MachineName.ToString() );

                var threads = process.Threads.ToList();
                Assert.Equal( new[] { "Main", "Worker" }, threads.Select( t => t.Name.ToString() ) );
                Assert.Equal( new[] { SampleLog.MainThreadId, SampleLog.WorkerThreadId }, threads.Select( t => t.ManagedThreadId ) );
                Assert.True( threads[0].IsMainThread );

                // The first child of the main thread's root activity is the first activity logged
                // on that thread.
                var outer = threads[0].RootActivity.FirstChild;
                Assert.Equal( "Outer(\"disk\", 3, 2.5)", outer.Description.ToString() );
                Assert.Equal( 1, outer.ChildCount );
                Assert.Equal( ActivityStatus.Failed, outer.Status );
                // Status and exception are kept apart: the outer activity is Failed yet holds no
                // exception record, which sits only on the inner one.
                Assert.True( outer.Exception.IsNull );

                var inner = outer.FirstChild;
                Assert.Equal( "Inner", inner.Description.ToString() );
                Assert.Equal( "Inner failed", inner.Outcome.ToString() );
                Assert.Equal( outer, inner.Parent );
                Assert.Equal( SampleLog.MainThreadId, inner.ThreadId );
                Assert.Equal( "Disk full", inner.Exception.Message.ToString() );
                Assert.Equal( "System.IO.IOException", inner.Exception.ExceptionType.ToString() );
                var frame = Assert.Single( inner.Exception.StackFrames );
                Assert.Equal( "Sample.Inner", frame.SourceInfo.TypeName.ToString() );
                Assert.Equal( 41, frame.SourceInfo.LineNumber );

                var workerRoot = threads[1].RootActivity;
                Assert.Equal( ActivityKind.Thread, workerRoot.ActivityKind );
                Assert.Equal( new[] { "Request 1", "Request 2" }, Children( workerRoot ).Select( a => a.Description.ToString() ) );
                // With two children, stepping back from the last child must land on the first,
                // which checks the backward sibling links as Children checks the forward ones.
                Assert.Equal( workerRoot.FirstChild, workerRoot.LastChild.PreviousSibling );

                // Only Request 1 is in the requests index, although Request 2 is a child of the
                // same root.
                var index = process.Indexes["requests"];
                Assert.Equal( "Request 1", Assert.Single( index ).Activity.Description.ToString() );
            }
        }

        [Fact]
        public void LogIsDumpedToJson()
        {
            var logPath = this.NewPath( "sample.log" );
            var jsonPath = this.NewPath( "sample.json" );
            SampleLog.Write( logPath );

            // IncludeThreadIds is set so that the thread records carry managedThreadId, which the
            // worker assertion below reads.
            FrigateToJsonSerializer.ConvertToFile( logPath, jsonPath, new FrigateToJsonSerializerSettings { IncludeThreadIds = true } );

            // The JSON groups records by page, and flattening every page's records lets the
            // asserts find a record without knowing which page holds it.
            var records = JObject.Parse( File.ReadAllText( jsonPath ) )["pages"].SelectMany( p => p["records"] ).ToList();

            var process = Assert.Single( records, r => (string) r["recordKind"] == "Process" );
            Assert.Equal( "sample", (string) process["name"] );
            Assert.Equal( new[] { "Main", "Worker" }, process["threads"].Select( t => (string) t["name"] ) );
            Assert.Equal( SampleLog.WorkerThreadId, (int) process["threads"][1]["managedThreadId"] );
            // An index item appears in the JSON as the string CustomActivity, not as the
            // activity's description.
            Assert.Equal( "CustomActivity", (string) process["indexes"]["requests"]["items"][0] );

            var activities = records.Where( r => (string) r["recordKind"] == "Activity" ).ToList();
            // Six activity records across all pages; adding any activity to SampleLog changes this
            // count.
            Assert.Equal( 6, activities.Count );
            var inner = Assert.Single( activities, a => (string) a["description"] == "Inner" );
            Assert.Equal( "Failed", (string) inner["status"] );
            Assert.Equal( "Inner failed", (string) inner["outcome"] );
            Assert.Equal( "Inner", (string) inner["source"]["methodName"] );
            Assert.Single( activities, a => (string) a["description"] == "Outer(\"disk\", 3, 2.5)" );

            var exception = Assert.Single( records, r => (string) r["recordKind"] == "Exception" );
            Assert.Equal( "Disk full", (string) exception["message"] );
            Assert.Equal( "Write", (string) exception["stackFrames"][0]["source"]["methodName"] );
        }

        [Theory]
        [InlineData( "signature" )]
        [InlineData( "schema" )]
        [InlineData( "truncated" )]
        public void InvalidFileIsRefused( string fault )
        {
            // Each case starts from a valid sample file and changes one thing, so the refusal can
            // only come from that change.
            var path = this.NewPath( "invalid.log" );
            SampleLog.Write( path );
            var bytes = File.ReadAllBytes( path );

            switch ( fault )
            {
                case "signature":
                    // XOR with 0xFF inverts every bit, so the first byte differs from what was
                    // written whatever its value was.
                    bytes[0] ^= 0xFF;
                    break;

                case "schema":
                    // Marshal.OffsetOf finds the SchemaMajorVersion field inside FileHeader, so
                    // the byte changed follows the struct's layout rather than a fixed offset; a
                    // major version of 2 must be refused.
                    bytes[(int) Marshal.OffsetOf( typeof(FileHeader), nameof(FileHeader.SchemaMajorVersion) )] = 2;
                    break;

                case "truncated":
                    // Keeping only the first 20 bytes cuts the file short, and opening it must
                    // throw rather than read past its end.
                    bytes = bytes.Take( 20 ).ToArray();
                    break;
            }

            File.WriteAllBytes( path, bytes );

            Assert.Throws<InvalidLogFileException>( () => LogFile.OpenReadOnly( path ) );
        }

        [Fact]
        public unsafe void RecordsPastTheFirstSectionAreReadBack()
        {
            var path = this.NewPath( "large.log" );
            // Forty pages, each holding one thread record, so the file must outgrow the 32-page
            // span checked below.
            const int pageCount = 40;

            using ( var log = LogFile.Create( path ) )
            {
                for ( var i = 0; i < pageCount; i++ )
                {
                    // Every iteration allocates a fresh page, so thread i and its name string are
                    // written on page i.
                    var page = log.AllocatePage();
                    var thread = page.ReserveRecord<ThreadRecord>();
                    thread.Value->ManagedThreadId = i;
                    thread.Value->ThreadName = page.WriteString( "thread " + i );
                    // AddThread links the threads into the process in turn, and the reader must
                    // return them in this order across page boundaries.
                    log.AddThread( thread );
                }
            }

            using ( var log = LogFile.OpenReadOnly( path ) )
            {
                // Proves the file grew beyond 32 pages, so the thread list below is also read from
                // pages past that span.
                Assert.True( log.Length > 32L * log.PageSize );
                Assert.Equal( Enumerable.Range( 0, pageCount ).Select( i => "thread " + i ), log.Process.Threads.Select( t => t.Name.ToString() ) );
            }
        }

        [Fact]
        public void CreateReplacesAnExistingFile()
        {
            var path = this.NewPath( "reused.log" );
            // The path already holds a file with other content before the sample is written over
            // it, and the sample must still read back.
            File.WriteAllBytes( path, new byte[100000] );

            SampleLog.Write( path );

            using ( var log = LogFile.OpenReadOnly( path ) )
            {
                Assert.Equal( "sample", log.Process.Name.ToString() );
            }
        }

        [Fact]
        public void DisposingAWrittenLogClosesTheFile()
        {
            var path = this.NewPath( "closed.log" );
            SampleLog.Write( path );

            // Each entry of /proc/self/fd is a link to what one of this process's descriptors has
            // open; once SampleLog.Write returns, none may resolve to the log path.
            Assert.DoesNotContain( path, Directory.GetFiles( "/proc/self/fd" ).Select( ReadLink ) );
        }

        /// <summary>
        /// readlink writes the link target without a terminating zero and returns its byte count,
        /// or -1 on failure.
        /// </summary>
        [DllImport( "libc" )]
        private static extern int readlink( string path, byte[] buffer, int size );

        private static string ReadLink( string link )
        {
            var buffer = new byte[4096];
            var length = readlink( link, buffer, buffer.Length );
            // A negative length, such as for a descriptor closed between listing and reading,
            // gives null. The byte count bounds the decoded text because no terminator is written,
            // and a target longer than 4096 bytes is cut at the buffer size.
            return length < 0 ? null : System.Text.Encoding.UTF8.GetString( buffer, 0, length );
        }

        [Fact]
        public unsafe void AFormattingStringIsNotWrittenWithoutItsTemplate()
        {
            using ( var log = LogFile.Create( this.NewPath( "full.log" ) ) )
            {
                // Fill the page up to the room of a formatting string record, too small for its template as well.
                var page = log.AllocatePage();
                // The size of a formatting string record with one parameter, as GetTotalSize
                // computes it.
                var recordSize = RecordHeader.GetTotalSize( FormattingStringRecord.ComputeSize( 1 ), false );
                // The padding record's body is the free space minus its own header minus
                // recordSize. After it, exactly recordSize bytes remain: room for the formatting
                // string record, but not for a 100-character template as well.
                page.ReserveRecord<StringRecord>( (int) ( log.PageSize - page.AllocatedSize ) - sizeof(RecordHeader) - recordSize );

                var template = new UnsafeStringBuilderPool( 256, true, 1 ).GetInstance();
                template.Append( new string( 'x', 100 ) );
                var formattingString = page.WriteFormattingString( default, template.ToUnsafeString(), new FormattingStringParameterInfo[1] );

                // Either the write gives a null record, or the record it gives points to a written
                // template; a record with a null template is the one outcome refused.
                Assert.True( formattingString.IsNull || !formattingString.Value->Template.IsNull );
            }
        }

        // In a list of indexed activities, the row above a root is the last visible row of the root before it.
        [Fact]
        public unsafe void MovingBackFromAnIndexedRootLandsOnThePreviousRootsLastVisibleChild()
        {
            using ( var log = LogFile.Create( this.NewPath( "indexed.log" ) ) )
            {
                var page = log.AllocatePage();
                // All three records sit on one page and are reached only through the calls index;
                // only outer and inner are linked to each other.
                var outer = page.ReserveRecord<ActivityRecord>();
                var inner = page.ReserveRecord<ActivityRecord>();
                var next = page.ReserveRecord<ActivityRecord>();
                // Outer gets inner as both first and last child with a count of 1, and inner
                // points back to outer, so the tree reads the same in both directions.
                outer.Value->FirstChild = outer.Value->LastChild = inner;
                outer.Value->ChildrenCount = 1;
                inner.Value->Parent = outer;
                log.AppendToIndex( "calls", outer.ToModel() );
                log.AppendToIndex( "calls", next.ToModel() );

                var expandState = new ActivityVirtualExpandState( new TrivialNodeMapper() );
                var rows = new IndexedActivityVirtualEnumerator( expandState, log.Process.Indexes["calls"] );
                // After expanding outer, the visible rows are outer (row 0), inner (row 1, depth
                // 1) and next (row 2).
                expandState.Expand( outer.ToModel(), ActivityModel.Null, 1 );

                Assert.True( rows.MoveTo( 2 ) );
                Assert.Equal( next.ToModel(), rows.Current );

                // From next, the previous row is not outer, the previous index item, but inner,
                // the last visible row under outer.
                Assert.True( rows.MovePrevious() );
                Assert.Equal( inner.ToModel(), rows.Current );
                Assert.Equal( 1, rows.CurrentDepth );
            }
        }

        /// <summary>
        /// Follows the forward sibling chain from FirstChild until a null model, so an activity
        /// without children yields nothing.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<ActivityModel> Children( ActivityModel activity )
        {
            for ( var child = activity.FirstChild; !child.IsNull; child = child.NextSibling )
            {
                yield return child;
            }
        }
    }
}
