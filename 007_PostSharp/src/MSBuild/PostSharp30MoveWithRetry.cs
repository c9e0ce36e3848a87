/*
 * Move variant of the retrying task. Do calls File.Move, the base class retries its lock failures,
 * and any existing destination has already been deleted.
 */
using System.IO;

namespace PostSharp.MSBuild
{
    public class PostSharp30MoveWithRetry : MoveOrCopyWithRetry
    {
        public PostSharp30MoveWithRetry()
            : base( "move" )
        {

        }


        internal override void Do( string source, string destination )
        {
            File.Move( source, destination );
        }
    }

}
