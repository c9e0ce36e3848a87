/*
 * Holds an immutable title and link pair, where two instances are equal and hash alike whenever
 * their links match, whatever their titles.
 */
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;

namespace PostSharp.Settings.Wizard.Progress
{
    [Immutable]
    public class SummaryLink : IEquatable<SummaryLink>
    {
        /// <summary>
        /// The NotEmpty contracts reject an empty title or link at construction.
        /// </summary>
        public SummaryLink( [NotEmpty] string title, [NotEmpty] string link )
        {
            this.Title = title;
            this.Link = link;
        }

        public string Title { get; private set; }
        public string Link { get; }

        public override int GetHashCode()
        {
            return this.Link.GetHashCode();
        }

        public override bool Equals( object obj )
        {
            if ( !( obj is SummaryLink other ) )
            {
                return false;
            }

            return this.Equals(other);
        }

        public bool Equals( SummaryLink other )
        {
            if ( other == null )
            {
                return false;
            }

            // Compares the links only, with ordinal string equality, so two links "a" titled "X"
            // and "Y" are equal.
            return this.Link.Equals( other.Link );
        }
    }
}
