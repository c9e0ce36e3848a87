/*
 * Copies a file only when the destination is missing or was last written before the source; equal
 * times skip the copy.
 */
using System.IO;

namespace PostSharp.MSBuild
{
    public class PostSharp20CopyWithRetry : MoveOrCopyWithRetry
    {
        protected override void Do( string source, string destination )
        {
            if (!File.Exists(destination)
                || File.GetLastWriteTime(source) > File.GetLastWriteTime(destination))
            {
                // The overwrite flag lets an older existing destination be replaced.
                File.Copy( source, destination, true );
            }
        }
    }
}
