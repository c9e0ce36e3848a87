/*
 * Holds the projects targeted by a custom-attribute quick action instance, as an immutable list on
 * a reader-writer-synchronized state object.
 */
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [ReaderWriterSynchronized]
    public class CustomAttributeQuickActionInstanceState : QuickActionInstanceState
    {
        [Reference]
        public ImmutableList<Project> TargetProjects
        {
            get;
            set;
        }
    }
}
