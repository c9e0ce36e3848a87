/*
 * A titled link in a progress summary; two links count as equal when their link strings match,
 * whatever their titles.
 */
using System;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Wizard.Progress
{
    [Immutable]
    public class SummaryLink : IEquatable<SummaryLink>
    {
        protected SummaryLink( [NotEmpty] string title, [NotEmpty] string link )
        {
            this.Title = title;
            this.Link = link;
        }

        public string Title { get; private set; }
        public string Link { get; private set; }

        public override int GetHashCode()
        {
            // Hashes only Link, so links that Equals treats as equal despite different titles
            // share a hash.
            return this.Link.GetHashCode();
        }

        public override bool Equals( object obj )
        {
            var other = obj as SummaryLink;
            if ( other == null )
            {
                return false;
            }

            else 
            {
                // Routes through the explicit interface implementation, so both equality paths
                // compare only Link.
                return ((IEquatable<SummaryLink>) this).Equals( other );
            }
        }

        bool IEquatable<SummaryLink>.Equals( SummaryLink other )
        {
            return this.Link.Equals( other.Link );
        }
    }
}
