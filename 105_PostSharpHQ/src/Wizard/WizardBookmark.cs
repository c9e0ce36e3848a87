/*
 * Represents a wizard page's position as an immutable path of child indices, built either empty or
 * by copying a parent bookmark's path and appending one index. Equality and hashing use the length
 * and every index, while ordering compares indices pairwise only up to the shorter path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using PostSharp.Aspects;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Wizard
{
    // The position of a page in the wizard; this is a list of indices
    // from a base page to child pages
    [Immutable]
    public sealed partial class WizardBookmark : IEquatable<WizardBookmark>, IComparable<WizardBookmark>
    {
        // the most specific index is at the end of the list
        readonly ImmutableArray<int> nodes;

        internal int Length => nodes.Length;

        internal int this[int i] => nodes[i];

        public bool Equals(WizardBookmark other)
        {
            if (other == null) return false;
            // Unequal lengths return early, so the loop below can index both arrays safely.
            if (nodes.Length != other.nodes.Length) return false;
            for (var i = 0; i < nodes.Length; ++i)
                if (nodes[i] != other.nodes[i]) return false;
            return true;
        }

        public int CompareTo(WizardBookmark other)
        {
            var len = Math.Min(nodes.Length, other.nodes.Length); // they could be differing length
            for (var i = 0; i < len; ++i)
            {
                var cur = nodes[i];
                var oth = other.nodes[i];
                // The first differing index decides the order: [1,2] against [1,3] gives a
                // negative result, while [1,2] against [1,2,5] gives 0 because only the shared
                // prefix is compared.
                if (cur != oth) return cur.CompareTo(oth);
            }
            return 0;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as WizardBookmark);
        }

        public override int GetHashCode()
        {
            // Seeding with the length and multiplying by 27 makes order matter: [1,2] hashes as 2,
            // then 2*27+1=55, then 55*27+2=1487.
            var hash = nodes.Length;
            for (var i = 0; i < nodes.Length; ++i)
                hash = hash * 27 + nodes[i].GetHashCode();
            return hash;
        }
        protected WizardBookmark(ConstructorDepth __depth)
        {
            nodes = ImmutableArray<int>.Empty;
            {
                // OnInstanceConstructed runs only when the depth is zero.
                if (__depth.IsZero)
                {
                    this.OnInstanceConstructed();
                }
            }
        }
        protected WizardBookmark(WizardBookmark parentBookmark, int index, ConstructorDepth __depth)
        {
            if (parentBookmark != null)
            {

                // Capacity is the parent length plus one, exactly what AddRange and Add fill.
                var builder = ImmutableArray.CreateBuilder<int>(parentBookmark.nodes.Length + 1);

                builder.AddRange(parentBookmark.nodes);
                builder.Add(index);
                nodes = builder.ToImmutable();
            }
            else
            {
                // A null parent yields a one-element bookmark holding only this index.
                nodes = ImmutableArray.Create(index);
            }
            {
                if (__depth.IsZero)
                {
                    this.OnInstanceConstructed();
                }
            }
        }
    }
}
