using System.IO;


namespace PostSharp.MSBuild
{
    /// <summary>
    /// MSBuild task that move a file with retry.
    /// </summary>
    public class PostSharp30MoveWithRetry : MoveOrCopyWithRetry
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PostSharp30MoveWithRetry"/> class.
        /// </summary>
        public PostSharp30MoveWithRetry()
            : base("move")
        {
        }

        /// <summary>
        /// File.Move throws if the destination already exists. Each call makes one attempt.
        /// </summary>
        internal override void Do(string source, string destination)
        {
            File.Move(source, destination);
        }
    }
}
