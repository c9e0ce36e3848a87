/*
 * Holds a titled link for a summary. Equality and hashing depend only on the link text, so two
 * instances that differ only in title count as equal.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;

namespace PostSharp.Settings.Wizard.Progress
{
    [Immutable]
    public class SummaryLink : IEquatable<SummaryLink>
    {
        public string Title { get; private set; }
        public string Link { get; }

        protected SummaryLink( [Required] string title, [Required] string link )
        {
            this.Title = title;
            this.Link = link;
        }

        public override int GetHashCode()
        {
            // Hashing only Link matches Equals, which compares only Link.
            return this.Link.GetHashCode();
        }

        public override bool Equals( object obj )
        {
            var other = obj as SummaryLink;
            if ( other == null )
            {
                return false;
            }

            // Any non-SummaryLink, including null, is unequal before the interface comparison
            // runs.
            return ((IEquatable<SummaryLink>) this).Equals( other );
        }

        bool IEquatable<SummaryLink>.Equals( SummaryLink other )
        {
            return this.Link.Equals( other.Link );
        }
    }
}
