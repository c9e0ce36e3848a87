/*
 * Moves files through the base class's retry loop; File.Move runs after ProcessFile has deleted
 * any existing destination.
 */
using System.IO;

namespace PostSharp.MSBuild
{
    public class PostSharp30MoveWithRetry : MoveOrCopyWithRetry
    {
        public PostSharp30MoveWithRetry() : base( "move" )
        {
        }

        internal override void Do( string source, string destination )
        {
            File.Move( source, destination );
        }
    }
}
