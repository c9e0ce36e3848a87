/*
 * Moves a file through the retry base class; File.Move runs after ProcessFile has deleted any
 * existing destination.
 */
using System.IO;

namespace PostSharp.MSBuild
{
    public class PostSharp21MoveWithRetry : MoveOrCopyWithRetry
    {
        public PostSharp21MoveWithRetry()
            : base("move")
        {
        }

        internal override void Do(string source, string destination)
        {
            File.Move(source, destination);
        }
    }
}
