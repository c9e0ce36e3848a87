/*
 * Indexes project target information by a value key made of a project id and a target framework
 * name, so a concurrent keyed collection can look entries up by project and framework. The key
 * lowercases the framework when it is built, which makes equality and hashing ignore case. Two
 * keys are equal when their project ids are equal and their lowercased frameworks match, with null
 * matching only null.
 */
using System;
using PostSharp.VisualStudio.Common.Utils;
using PostSharp.VisualStudio.Model.Collections;

namespace PostSharp.VisualStudio.Model.ProjectSystem
{
    public class ProjectTargetInfoCollection : ConcurrentKeyedCollection<PsProjectTargetId, PsProjectTargetInfo>
    {
        /// <summary>
        /// Each item is keyed by its Id, so that Id should stay fixed while the item is stored.
        /// </summary>
        protected override PsProjectTargetId GetKeyForItem( PsProjectTargetInfo item )
        {
            return item.Id;
        }
    }

    public struct PsProjectTargetId : IEquatable<PsProjectTargetId>
    {
        public readonly PsProjectId ProjectId;
        public readonly string TargetFramework;

        public PsProjectTargetId( PsProjectId projectId, string targetFramework )
        {
            this.ProjectId = projectId;
            // Lowercasing once here means "NET48" and "net48" give equal keys with equal hashes.
            this.TargetFramework = targetFramework?.ToLowerInvariant();
        }

        public bool IsNull => this.ProjectId.IsNull;

        public override string ToString()
        {
            // For example, a framework "net48" prints as the project id followed by "#net48".
            return this.ProjectId.IsNull ? "null" : this.ProjectId + (this.TargetFramework == null ? "" : "#" + this.TargetFramework);
        }

        public bool Equals( PsProjectTargetId other )
        {
            return this.ProjectId == other.ProjectId && string.Equals( this.TargetFramework, other.TargetFramework );
        }

        public override bool Equals( object obj )
        {
            // A null argument counts as equal only when this key's project id is null, whatever
            // its framework.
            if (obj == null)
                return this.IsNull;
            else if (obj is PsProjectTargetId other)
                return this.Equals( other );
            else
                return false;
        }

        public override int GetHashCode()
        {
            if ( this.TargetFramework == null )
            {
                return this.ProjectId.GetHashCode();
            }
            else
            {
                return HashCodeHelper.Combine( this.ProjectId.GetHashCode(), this.TargetFramework.GetHashCode() );
            }
        }

        public static bool operator ==( PsProjectTargetId left, PsProjectTargetId right )
        {
            return left.Equals( right );
        }

        public static bool operator !=( PsProjectTargetId left, PsProjectTargetId right )
        {
            return !left.Equals( right );
        }
    }
}
