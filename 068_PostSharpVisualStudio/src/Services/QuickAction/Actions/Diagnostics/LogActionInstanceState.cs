/*
 * Holds two project lists for this instance state, both starting empty and guarded by the class's
 * reader-writer synchronization.
 */
using EnvDTE;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics
{
    [ReaderWriterSynchronized]
    public partial class LogActionInstanceState : CustomAttributeQuickActionInstanceState
    {
        /// <summary>
        /// An immutable list, so each read sees a consistent snapshot.
        /// </summary>
        private ImmutableList<Project> seenProjects = ImmutableList<Project>.Empty;
        /// <summary>
        /// Kept apart from the seen list and also starts empty.
        /// </summary>
        private ImmutableList<Project> visibleProjects = ImmutableList<Project>.Empty;
    }
}
