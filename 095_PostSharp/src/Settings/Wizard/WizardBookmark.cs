/*
 * Represents a position in the wizard as an immutable path of integer indices, made by appending a
 * child index to a parent's path. Equality and hashing both use the length and every element, so
 * equal bookmarks hash alike. Ordering compares indices position by position.
 */
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace PostSharp.Settings.Wizard
{
    [Immutable]
    public sealed class WizardBookmark : IEquatable<WizardBookmark>, IComparable<WizardBookmark>
    {
        /// <summary>
        /// Path from the root. It is empty for the root bookmark, and each later element is an
        /// index under the previous level.
        /// </summary>
        private readonly ImmutableArray<int> nodes;

        internal int Length => this.nodes.Length;

        internal int this[int i]
        {
            get { return this.nodes[i]; }
        }

        /// <summary>
        /// Null gives false; otherwise the bookmarks are equal only when the lengths match and
        /// every position holds the same index.
        /// </summary>
        public bool Equals(WizardBookmark other)
        {
            if (other == null)
            {
                return false;
            }

            if (this.nodes.Length != other.nodes.Length)
            {
                return false;
            }

            for (int i = 0; i < this.nodes.Length; i++)
            {
                if (this.nodes[i] != other.nodes[i])
                {
                    return false;
                }
            }

            return true;
        }

        public int CompareTo(WizardBookmark other)
        {
            // Only the common prefix is compared, and the first differing index decides: [1,4]
            // against [1,2,9] is positive because 4 > 2.
            int length = Math.Min(this.nodes.Length, other.nodes.Length);

            for (int i = 0; i < length; i++)
            {
                int thisX = this.nodes[i];
                int otherX = other.nodes[i];
                if (thisX != otherX)
                {
                    return thisX.CompareTo(otherX);
                }
            }

            return 0;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as WizardBookmark);
        }

        public override int GetHashCode()
        {
            // Seeding with the length and multiplying by 27 makes order matter: for [1,2],
            // 2*27+1=55, then 55*27+2=1487.
            int hashCode = this.nodes.Length;

            for (int i = 0; i < this.nodes.Length; i++)
            {
                hashCode = hashCode * 27 + this.nodes[i].GetHashCode();
            }

            return hashCode;
        }

        public WizardBookmark()
        {
            this.nodes = ImmutableArray<int>.Empty;
        }

        public WizardBookmark(WizardBookmark parentBookmark, int index)
        {
            if (parentBookmark != null)
            {
                // Capacity is one more than the parent's length, so parent [2,5] with index 1
                // gives [2,5,1].
                ImmutableArray<int>.Builder builder = ImmutableArray.CreateBuilder<int>(parentBookmark.nodes.Length + 1);
                builder.AddRange(parentBookmark.nodes);
                builder.Add(index);
                this.nodes = builder.ToImmutable();
            }
            else
            {
                // Without a parent the path is just the given index.
                this.nodes = ImmutableArray.Create(index);
            }
        }
    }
}
