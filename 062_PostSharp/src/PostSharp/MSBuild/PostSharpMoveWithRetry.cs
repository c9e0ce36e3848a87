using System.IO;

namespace PostSharp.MSBuild
{
  /// <summary>
  /// An MSBuild task that moves a file with retry in case of read/write exceptions. Such exceptions occur frequently when the
  /// source file is being written by another process. This is typically an expected behavior and we don't want to create
  /// a false alarm.
  /// </summary>
  public class PostSharpMoveWithRetry : MoveOrCopyWithRetry
  {
    /// <summary>
    /// Initializes an instance of the <see cref="PostSharpMoveWithRetry"/> class.
    /// </summary>
    public PostSharpMoveWithRetry()
      : base( "move" )
    {
    }

    internal override void Do( string source, string destination )
    {
      if ( File.Exists( destination ) )
      {
        File.Delete( destination );
      }

      File.Move( source, destination );
    }
  }
}
