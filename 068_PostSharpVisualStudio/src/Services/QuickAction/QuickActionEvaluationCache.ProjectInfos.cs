using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using EnvDTE;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Extensions;
using PostSharp.VisualStudio.Services.Packages;
using PostSharpExtensions = PostSharp.VisualStudio.Utils.DteProjectExtension;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading.Writers;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Cache of QATs and associated information. Depends on an arbitrary parent object as a mean for managing the item lifetime.
    /// </summary>
    [ThreadAffine]
    public partial class QuickActionEvaluationCache : IDisposable, IAttachable
    {
        private readonly AdvisableDictionary<Project, QuickActionContextProjectInfo> projectInfos;
    }
}
