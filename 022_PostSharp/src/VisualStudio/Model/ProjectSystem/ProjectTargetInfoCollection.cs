/*
 * Keys a concurrent collection of project target infos by each item's Id, so lookups go by target
 * identifier.
 */
using PostSharp.VisualStudio.Model.Collections;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{    
    public class ProjectTargetInfoCollection : ConcurrentKeyedCollection<PsProjectTargetId, PsProjectTargetInfo>
    {
        protected override PsProjectTargetId GetKeyForItem(PsProjectTargetInfo item)
        {
            return item.Id;
        }
    }
}
