/*
 * Indexes project targets by their Roslyn ProjectId in a thread-safe keyed collection, so each
 * Roslyn project has at most one project target.
 */
using Microsoft.CodeAnalysis;
using PostSharp.VisualStudio.Model.Collections;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    public class ProjectTargetInfoByRoslynIdCollection : ConcurrentKeyedCollection<ProjectId, PsProjectTargetInfo>
    {
        protected override ProjectId GetKeyForItem(PsProjectTargetInfo item)
        {
            return item.RoslynProject.Id;
        }
    }
}
