/*
 * Immutable pair of an assembly reference's file path and the project target id it resolved to,
 * set once by internal code.
 */
namespace PostSharp.VisualStudio.Model.Code
{
  public class ResolvedAssemblyReference
  {
    public string FilePath { get; }

    public PostSharp.VisualStudio.Model.ProjectSystem.PsProjectTargetId ProjectId { get; }

    internal ResolvedAssemblyReference(string filePath, PostSharp.VisualStudio.Model.ProjectSystem.PsProjectTargetId projectId)
    {
      this.FilePath = filePath;
      this.ProjectId = projectId;
    }
  }
}
