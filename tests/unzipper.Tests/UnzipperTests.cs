/*
 * Runs the Unzipper with command-line style arguments. The command "x" with an archive and a
 * target folder extracts a 7z sample, including its subfolder, and returns 0; missing arguments or
 * another command return 1.
 */
using System;
using System.IO;
using PostSharp.Build.Zipper;
using Xunit;

namespace PostSharp.Build.Zipper.Tests
{
    public class UnzipperTests
    {
        [Fact]
        public void ExtractsArchiveWithSubFolder()
        {
            string archive = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "data", "sample.7z" );
            string target = Path.Combine( Path.GetTempPath(), Guid.NewGuid().ToString() );
            Directory.CreateDirectory( target );

            // The archive ships in the data folder of the test output, and a fresh GUID-named
            // target keeps separate runs apart.
            Assert.Equal( 0, new Unzipper().Run( new[] { "x", archive, target } ) );
            Assert.Equal( "hello", File.ReadAllText( Path.Combine( target, "a.txt" ) ).Trim() );
            Assert.Equal( "nested", File.ReadAllText( Path.Combine( target, "sub", "b.txt" ) ).Trim() );
        }

        [Theory]
        [InlineData()]
        [InlineData( "x", "only-archive" )]
        [InlineData( "y", "a.7z", "dir" )]
        public void BadArgumentsExitWithOne( params string[] args )
        {
            Assert.Equal( 1, new Unzipper().Run( args ) );
        }
    }
}
