using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.Settings.Wizard.Progress
{
    // Contracts of the wizard's progress processes, which no part declares; written from their implementers (034,
    // 095, 119) and callers (the progress and summary pages).

    /// <summary>
    /// Gives the steps that a progress page runs in turn.
    /// </summary>
    public interface IProgressTaskProvider
    {
        Task<IEnumerable<IProgressTask>> GetTasksAsync( bool acceptCache, CancellationToken cancellationToken );
    }

    /// <summary>
    /// A wizard process whose pages run progress steps.
    /// </summary>
    public interface IProgressProcess : IWizardProcess, IProgressTaskProvider
    {
    }

    /// <summary>
    /// A step that the summary page does not list.
    /// </summary>
    public interface IHideable
    {
        bool IsHidden { get; }
    }
}

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// A step that gives links (documentation, web pages) for the summary page to list. Declared in no part under
    /// this namespace (105 has it under PostSharp.HQ.Wizard.Progress).
    /// </summary>
    public interface ISummaryLinksProvider
    {
        System.Collections.Generic.IEnumerable<SummaryLink> GetLinks();
    }
}
