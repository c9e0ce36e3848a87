using System.IO;

namespace PostSharp.MSBuild
{
    /// <summary>
    /// Custom MSBuild task that moves (with retry) an input file to an output location.
    /// </summary>
    public class PostSharp30MoveWithRetry : MoveOrCopyWithRetry
    {
        /// <summary>
        /// Initializes a new <see cref="PostSharp30MoveWithRetry"/>.
        /// </summary>
        public PostSharp30MoveWithRetry() : base( "move" )
        {
        }

        /// <summary>
        /// Implements the actual operation.
        /// </summary>
        internal override void Do( string source, string destination )
        {
            File.Move( source, destination );
        }
    }
}
