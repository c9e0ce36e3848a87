/*
 * Wraps a target framework identifier so that families compare by that string, ignoring case, both
 * with other families and with plain strings. Five well-known families are predefined as ordinary
 * instances.
 */
using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Family of a target framework, by its identifier (for instance <c>.NETFramework</c>).
    /// </summary>
    [Serializable]
    public sealed class TargetFrameworkFamily : IEquatable<TargetFrameworkFamily>
    {
        /// <summary>
        /// Equality goes by value, not by reference, so a new family built from ".netframework"
        /// equals NetFramework.
        /// </summary>
        public static readonly TargetFrameworkFamily NetFramework = new TargetFrameworkFamily( ".NETFramework" );
        public static readonly TargetFrameworkFamily NETCoreApp = new TargetFrameworkFamily( ".NETCoreApp" );
        public static readonly TargetFrameworkFamily NetStandard = new TargetFrameworkFamily( ".NETStandard" );
        public static readonly TargetFrameworkFamily NetCore = new TargetFrameworkFamily( ".NETCore" );
        public static readonly TargetFrameworkFamily NetPortable = new TargetFrameworkFamily( ".NETPortable" );

        public TargetFrameworkFamily( string value )
        {
            // Rejecting null here lets Equals, GetHashCode and ToString use Value without checks.
            this.Value = value ?? throw new ArgumentNullException( nameof(value) );
        }

        /// <summary>
        /// Gets the identifier of the family.
        /// </summary>
        public string Value { get; }

        /// <summary>
        /// A null family gives false; otherwise the string overload does the case-insensitive
        /// comparison.
        /// </summary>
        public bool Equals( TargetFrameworkFamily other ) => other is object && this.Equals( other.Value );

        /// <summary>
        /// Determines whether the identifier of this family is <paramref name="identifier"/> (ignoring case).
        /// </summary>
        public bool Equals( string identifier ) => string.Equals( this.Value, identifier, StringComparison.OrdinalIgnoreCase );

        /// <summary>
        /// Accepts a family or a plain string, so NetStandard.Equals(".NETSTANDARD") is true; any
        /// other object gives false.
        /// </summary>
        public override bool Equals( object obj ) => obj is TargetFrameworkFamily other ? this.Equals( other ) : obj is string s && this.Equals( s );

        /// <summary>
        /// Uses the same case-insensitive comparer as Equals, so ".NETCore" and ".netcore" hash
        /// alike and match as dictionary keys.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode( this.Value );

        /// <summary>
        /// Two nulls are equal, and a null left with a non-null right is not; otherwise Equals
        /// handles a null right.
        /// </summary>
        public static bool operator ==( TargetFrameworkFamily left, TargetFrameworkFamily right ) => left is null ? right is null : left.Equals( right );

        public static bool operator !=( TargetFrameworkFamily left, TargetFrameworkFamily right ) => !( left == right );

        /// <summary>
        /// Returns the identifier with the case it was given.
        /// </summary>
        public override string ToString() => this.Value;
    }
}
