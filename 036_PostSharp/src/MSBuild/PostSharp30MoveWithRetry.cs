using System.IO;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

// ReSharper disable once CheckNamespace
namespace PostSharp.MSBuild
{
    /// <summary>
    /// Moving a file with retrying.
    /// </summary>
    public class PostSharp30MoveWithRetry : MoveOrCopyWithRetry
    {
        /// <summary>
        /// Initializes  a new instance of <see cref="PostSharp30MoveWithRetry"/>.
        /// </summary>
        public PostSharp30MoveWithRetry()
            : base( "move" )
        {
        }

        /// <summary>
        /// Performs the operation on a given file.
        /// </summary>
        /// <param name="source">Source file.</param>
        /// <param name="destination">Destination file.</param>
        internal override void Do( string source, string destination )
        {
            // File.Move fails if the destination exists; ProcessFile deletes it before calling
            // this.
            File.Move( source, destination );
        }
    }
}
