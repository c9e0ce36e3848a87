/*
 * Carries two facts about a project for quick actions, whether it is UWP and its library
 * compatibility set of target frameworks, both fixed at construction.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.TargetFramework;

namespace PostSharp.VisualStudio.Services.QuickAction
{
  /// <summary>
  /// The object is immutable; the [Required] contract rejects a null framework set.
  /// </summary>
  [Immutable]
  public sealed class QuickActionContextProjectInfo
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="T:PostSharp.VisualStudio.Services.QuickAction.QuickActionContextProjectInfo" /> class.
    /// </summary>
    /// <param name="isUwp"></param>
    /// <param name="targetFrameworks"></param>
    public QuickActionContextProjectInfo( bool isUwp, [Required] LibraryCompatibilitySet targetFrameworks )
    {
      IsUwp = isUwp;
      TargetFrameworks = targetFrameworks;
    }

    public bool IsUwp { get; }

    /// <summary>
    /// Referenced, not owned as a child object.
    /// </summary>
    [Reference]
    public LibraryCompatibilitySet TargetFrameworks { get; }
  }
}
