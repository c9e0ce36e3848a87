using System;
using System.Threading;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Identifies one call of an async method across its awaits: woven code gives each call a new identifier
    /// (<see cref="GetNext"/>) kept in the state machine.
    /// </summary>
    [Serializable]
    public readonly struct AsyncCallId : IEquatable<AsyncCallId>
    {
        private static long lastId;

        private readonly long id;

        private AsyncCallId( long id )
        {
            this.id = id;
        }

        /// <summary>
        /// Gets a new identifier, different from all the identifiers given before in the process.
        /// </summary>
        public static AsyncCallId GetNext() => new AsyncCallId( Interlocked.Increment( ref lastId ) );

        public bool IsNull => this.id == 0;

        public bool Equals( AsyncCallId other ) => this.id == other.id;

        public override bool Equals( object obj ) => obj is AsyncCallId other && this.Equals( other );

        public override int GetHashCode() => this.id.GetHashCode();

        public static bool operator ==( AsyncCallId left, AsyncCallId right ) => left.id == right.id;

        public static bool operator !=( AsyncCallId left, AsyncCallId right ) => left.id != right.id;

        public override string ToString() => "AsyncCall-" + this.id.ToString( System.Globalization.CultureInfo.InvariantCulture );
    }
}
