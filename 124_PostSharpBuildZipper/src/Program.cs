/*
 * Hands the command-line arguments to the extractor and returns its result as the process exit
 * code.
 */
using SharpCompress.Archives.SevenZip;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace PostSharp.Build.Zipper
{
    class Program
    {
        static int Main( string[] args )
        {
            return new Unzipper().Run( args );
        }
    }
}
