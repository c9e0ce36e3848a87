/*
 * Wraps a 32-bit type-name hash as a value usable as a dictionary key, with equality and hashing
 * on the integer alone and storage as a single Int32.
 */
using System;
using System.IO;

namespace PostSharp.Sdk.User.PerUsageLicensing
{
    /// <summary>
    /// A value representing an type name's hash.
    /// </summary>
    public struct TypeHash : IEquatable<TypeHash>
    {
        public int Value { get; }

        public TypeHash( int value )
        {
            this.Value = value;
        }

        public override bool Equals( object obj )
        {
            return obj is TypeHash hash && this.Equals( hash );
        }

        public override int GetHashCode()
        {
            // The stored integer is itself the hash code, so equal values always hash alike.
            return this.Value;
        }

        /// <summary>
        /// Creates a TypeHash object from the bytes of a computed hash.
        /// </summary>
        public static TypeHash FromBytes( byte[] bytes )
        {
            // Only the first four bytes are used, in the machine's byte order; an array shorter
            // than four bytes throws ArgumentException.
            return new TypeHash( BitConverter.ToInt32( bytes, 0 ) );
        }

        public static TypeHash Read(BinaryReader reader)
        {
            return new TypeHash(reader.ReadInt32());
        }

        public void Write(BinaryWriter writer)
        {
            // Write and Read use the same Int32 layout, so a value round-trips exactly.
            writer.Write(this.Value);
        }

        public bool Equals( TypeHash other )
        {
            return this.Value == other.Value;
        }

        public static bool operator ==( TypeHash left, TypeHash right )
        {
            return left.Equals( right );
        }

        public static bool operator !=( TypeHash left, TypeHash right )
        {
            return !left.Equals( right );
        }
    }

}
