/*
 * Builds a readable message explaining why a Visual Studio extension package cannot be installed:
 * either the target Visual Studio version is below the package's minimum, or some prerequisites
 * are missing.
 */
using PostSharp.Backstage.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Generic;
using System.Text;

// ReSharper disable once CheckNamespace
namespace PostSharp.Settings.Vsx
{
    [Aggregatable]
    [Immutable]
    internal class IneligibleVsxPackage
    {
        /// <summary>
        /// Assigned only in the constructors and has no setter, so the message is fixed once the
        /// object exists.
        /// </summary>
        public string Reason {get;}

        /// <summary>
        /// Both versions are formatted through the same helper, so the rejected version and the
        /// required minimum read alike.
        /// </summary>
        public IneligibleVsxPackage(VsxPackage package, Version insufficientVisualStudioVersion)
        {
            this.Reason = this.Reason = $"{package.Name} cannot be installed for Visual Studio {VsxUtilities.GetVisualStudioVersionDescription(insufficientVisualStudioVersion)} because this version is not supported ({VsxUtilities.GetVisualStudioVersionDescription(package.MinimalVsUpdateVersion)} or later is required)";
        }

        public IneligibleVsxPackage(VsxPackage package, IEnumerable<MissingPrerequisite> missingPrerequisites)
        {
            var builder = new StringBuilder();
            builder.AppendLine($"{package.Name} cannot be installed because these prerequisites are missing:");
            // Each missing prerequisite adds one line; an empty sequence still yields the header
            // and the closing advice.
            foreach (var missingPrerequisite in missingPrerequisites)
            {
                builder.AppendLine($"{missingPrerequisite.Package.DisplayName} ({missingPrerequisite.VisualStudioInstance})");
            }
            builder.AppendLine("Please install individual components or .NET desktop development workload.");

            this.Reason = builder.ToString();
        }
    }
}
