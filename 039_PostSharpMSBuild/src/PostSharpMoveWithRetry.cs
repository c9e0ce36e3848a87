/*
 * Supplies the move step for MoveOrCopyWithRetry, replacing any file already at the destination.
 */
using System.IO;
using Microsoft.Build.Framework;

namespace PostSharp.MSBuild
{
    public class PostSharpMoveWithRetry : MoveOrCopyWithRetry
    {
        public PostSharpMoveWithRetry()
            : base("move" )
        {

        }

        internal override void Do( string source, string destination )
        {
            // File.Move throws when the destination exists, so any existing file is deleted first.
            if ( File.Exists( destination ) )
                File.Delete( destination );

            File.Move( source, destination );
        }
    }
}
