/*
 * Value-type key pairing a project identifier with an optional target framework. The framework is
 * lower-cased on construction, so "NET472" and "net472" give equal keys under the ordinal
 * comparison in Equals.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Common.Utils;
using System;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    /// <summary>
    /// Identifies a build of a project, for a given target framework.
    /// </summary>
    public struct PsProjectTargetId : IEquatable<PsProjectTargetId>
    {
        public readonly PsProjectId ProjectId;
        public readonly string TargetFramework;

        public PsProjectTargetId([Required] PsProjectId projectId, string targetFramework = null)
        {
            this.ProjectId = projectId;
            this.TargetFramework = targetFramework?.ToLowerInvariant();
        }

        public bool IsNull => this.ProjectId.IsNull;

        public override string ToString()
        {
            // Formats as the project id alone, or as "projectId#framework" when a framework is
            // set; for example "NET6.0" shows as "#net6.0".
            return this.ProjectId.IsNull ? "null" : this.ProjectId.ToString() + (this.TargetFramework == null ? "" : "#" + this.TargetFramework);
        }

        public bool Equals(PsProjectTargetId other)
        {
            return this.ProjectId == other.ProjectId && string.Equals(this.TargetFramework, other.TargetFramework);
        }

        public override bool Equals(object obj)
        {
            // A null object counts as equal only when this id's ProjectId is null.
            if (obj == null)
                return this.IsNull;

            return obj is PsProjectTargetId && this.Equals((PsProjectTargetId)obj);
        }

        public override int GetHashCode()
        {
            // With no framework the hash is the project id's hash alone, so ids that differ only
            // in having no framework still hash consistently with Equals.
            return this.TargetFramework == null ? this.ProjectId.GetHashCode() : HashCodeHelper.Combine(this.ProjectId.GetHashCode(), this.TargetFramework.GetHashCode());
        }

        public static bool operator ==(PsProjectTargetId left, PsProjectTargetId right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(PsProjectTargetId left, PsProjectTargetId right)
        {
            return !left.Equals(right);
        }
    }
}
