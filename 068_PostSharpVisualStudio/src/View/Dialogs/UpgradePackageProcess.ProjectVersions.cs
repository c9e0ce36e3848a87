/*
 * Keeps a map from each project to a version for this upgrade wizard process; the process is
 * thread-affine, so the map is used from its owning thread.
 */
using System;
using System.Windows;
using EnvDTE;
using NuGet;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Services.NuGet;
using PostSharp.VisualStudio.Services.NuGet.Events;
using PostSharp.VisualStudio.Services.Packages;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.Dialogs.Packages;
using PostSharp.HQ.Wizard;
using PostSharp.Patterns.Model;

#pragma warning disable 67

namespace PostSharp.VisualStudio.View.Dialogs
{
    [ThreadAffine]
    partial class UpgradePackageProcess : IWizardProcess
    {
        /// <summary>
        /// Readonly and created empty, so the same dictionary lasts for the whole process: its
        /// entries can change, but the reference does not.
        /// </summary>
        private readonly AdvisableDictionary<Project, Version> projectVersions = new AdvisableDictionary<Project, Version>();
    }
}
