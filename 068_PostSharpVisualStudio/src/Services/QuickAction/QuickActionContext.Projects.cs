using System;
using System.Collections.Immutable;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.SourceCodeQueries;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.Controls.QuickAction;
using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Represents a context that can be used to determine which Quick Actions are applicable.
    /// </summary>
    [Immutable]
    public abstract partial class QuickActionContext : IEquatable<QuickActionContext>, IAttachable
    {
        private ImmutableList<EnvDTE.Project> projects;
    }
}
