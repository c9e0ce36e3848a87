/*
 * Holds an immutable path of integer indexes, where each bookmark built from a parent copies the
 * parent's path and appends one index. Equality compares the paths element by element, and the
 * hash mixes in the length and each element. Ordering compares element by element, and a path that
 * is a prefix of another sorts first, so a parent sorts before all of its descendants.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System;
using System.Collections.Immutable;

namespace PostSharp.Settings.Wizard;

[Immutable]
public sealed class WizardBookmark : IEquatable<WizardBookmark>, IComparable<WizardBookmark>
{
    private readonly ImmutableArray<int> nodes;

    public WizardBookmark()
    {
        this.nodes = ImmutableArray<int>.Empty;
    }

    /// <summary>
    /// A null parent gives the one-element path [index]; a parent path [2,0] with index 3 gives
    /// [2,0,3].
    /// </summary>
    public WizardBookmark( WizardBookmark? parentBookmark, int index )
    {
        if (parentBookmark != null)
        {
            var builder = ImmutableArray.CreateBuilder<int>( parentBookmark.nodes.Length + 1 );
            builder.AddRange( parentBookmark.nodes );
            builder.Add( index );
            this.nodes = builder.ToImmutable();
        }
        else
        {
            this.nodes = ImmutableArray.Create( index );
        }
    }

    internal int Length => this.nodes.Length;

    internal int this[int i] => this.nodes[i];

    public bool Equals( WizardBookmark? other )
    {
        if (other == null)
        {
            return false;
        }

        if (this.nodes.Length != other.nodes.Length)
        {
            return false;
        }

        for ( var i = 0; i < this.nodes.Length; i++ )
        {
            if (this.nodes[i] != other.nodes[i])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// other must not be null; the null-forgiving access throws if it is. Example: [1,4] against
    /// [1,2,9] differs at position 1, and since 4 &gt; 2 the result is positive.
    /// </summary>
    public int CompareTo( WizardBookmark? other )
    {
        // The following method has been optimized for memory allocation.
        var m = Math.Min( this.nodes.Length, other!.nodes.Length );

        for ( var i = 0; i < m; i++ )
        {
            var n1 = this.nodes[i];
            var n2 = other.nodes[i];

            if (n1 != n2)
            {
                return n1.CompareTo( n2 );
            }
        }

        // If one bookmark contains another one, the shortest is lower.
        return this.nodes.Length.CompareTo( other.nodes.Length );
    }

    public override bool Equals( object? obj )
    {
        return this.Equals( obj as WizardBookmark );
    }

    public override int GetHashCode()
    {
        var hashCode = this.nodes.Length;

        for ( var i = 0; i < this.nodes.Length; i++ )
        {
            // Example: the path [3] starts at length 1 and gives 1*27 + 3 = 30.
            hashCode = (hashCode * 27) + this.nodes[i].GetHashCode();
        }

        return hashCode;
    }
}
