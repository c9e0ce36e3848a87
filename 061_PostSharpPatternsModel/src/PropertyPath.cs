/*
 * Stores a property path as an array of interned property names and provides value equality,
 * prefix tests, trimming and appending on it. Every stored name goes through string.Intern, so
 * comparisons between names are reference comparisons and the hash code can be computed once and
 * cached. Each constructor, each Append overload and the deserialization callback ends by
 * recomputing that cached hash from the final array. Serialization writes only the name array; the
 * hash and the interning are rebuilt in OnDeserialized after the serializer fills the fields.
 */
using System;
using System.Linq;
using System.Text;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Represents an ordered collection of property names that can be used to locate an object in the containment hierarchy.
    /// </summary>
    [Serializer( typeof(Serializer) )]
    public sealed class PropertyPath : ISerializationCallback, IEquatable<PropertyPath>
    {
        /// <summary>
        /// Cached result of InitializeHashCode; it is not serialized, so OnDeserialized must
        /// recompute it before the path is hashed or compared.
        /// </summary>
        [PNonSerialized]
        private int hashCode;

        /// <summary>
        /// Null when the params constructor receives no names; every non-null entry is an interned
        /// string, which ComponentEquals depends on.
        /// </summary>
        private string[] components;

        /// <summary>
        /// Returns null instead of throwing for an index outside the path or for an empty path, so
        /// callers such as the prefix tree can read one past the end safely.
        /// </summary>
        internal string this[int index]
        {
            get
            {
                if ( this.components != null && 0 <= index && index < this.components.Length )
                {
                    return this.components[index];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// An empty path with a null array reports 0, so loops over Length never touch the null
        /// array.
        /// </summary>
        internal int Length => this.components?.Length ?? 0;

        internal PropertyPath( params string[] components )
        {
            if ( components == null || components.Length == 0 )
            {
                // Null rather than an empty array marks the empty path that Equals, IsPrefixOf and
                // ToString test for.
                this.components = null;
            }
            else
            {
                this.components = new string[components.Length];

                for ( var i = 0; i < components.Length; i++ )
                {
                    this.components[i] = InternComponent( components[i] );
                }
            }

            this.hashCode = InitializeHashCode( this.components );
        }

        /// <summary>
        /// Copies the slice [offset, offset + count) of another array; a count of 0 produces an
        /// empty array, not null.
        /// </summary>
        internal PropertyPath( string[] components, int offset, int count )
        {
            this.components = new string[count];

            for ( var i = 0; i < count; i++ )
            {
                this.components[i] = InternComponent( components[offset + i] );
            }

            this.hashCode = InitializeHashCode( this.components );
        }

        internal PropertyPath( string prefix, PropertyPath path )
        {
            if ( path.components == null )
            {
                // Prepending to an empty path gives a single-name path.
                this.components = new string[] { InternComponent( prefix ) };
            }
            else
            {
                this.components = new string[path.components.Length + 1];
                this.components[0] = InternComponent( prefix );

                for ( var i = 0; i < path.components.Length; i++ )
                {
                    // The source entries are already interned, so they are copied without
                    // re-interning.
                    this.components[i + 1] = path[i];
                }
            }

            this.hashCode = InitializeHashCode( this.components );
        }

        /// <summary>
        /// Multiplies by a constant and XORs each name's ordinal hash, so order matters: "A.B" and
        /// "B.A" usually hash differently; a null or empty array returns the seed 1059371877
        /// unchanged.
        /// </summary>
        internal static int InitializeHashCode( string[] components )
        {
            var hashCode = 1059371877;

            if ( components != null )
            {
                for ( var i = 0; i < components.Length; i++ )
                {
                    hashCode = hashCode * 1619457517 ^ StringComparer.Ordinal.GetHashCode( components[i] );
                }
            }

            return hashCode;
        }

        /// <summary>
        /// Deserialized strings are separate instances, so they are re-interned here; without this,
        /// reference comparison in ComponentEquals would reject equal names.
        /// </summary>
        void ISerializationCallback.OnDeserialized()
        {
            if ( this.components != null )
            {
                for ( var i = 0; i < this.components.Length; i++ )
                {
                    this.components[i] = InternComponent( this.components[i] );
                }
            }

            this.hashCode = InitializeHashCode( this.components );
        }

        void ISerializationCallback.OnSerializing() { }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return this.hashCode;
        }

        private static string InternComponent( string component )
        {
            return string.Intern( component );
        }

        /// <summary>
        /// Reference equality is a valid name comparison only because every component is interned;
        /// two nulls also compare equal, which the prefix tree uses to detect unused slots.
        /// </summary>
        internal static bool ComponentEquals( string first, string second )
        {
            return ReferenceEquals( first, second );
        }

        /// <inheritdoc />
        public override bool Equals( object obj )
        {
            if ( !( obj is PropertyPath path ) )
            {
                return false;
            }

            return this.Equals( path );
        }

        /// <inheritdoc />
        public bool Equals( PropertyPath other )
        {
            // Different cached hashes prove the paths differ, which skips the element loop for
            // most unequal pairs.
            if ( this.hashCode != other.hashCode )
            {
                return false;
            }

            if ( ReferenceEquals( this.components, other.components ) )
            {
                return true;
            }

            // One side null and the other not: equal only when both are null.
            if ( this.components == null || other.components == null )
            {
                return this.components == null && other.components == null;
            }

            if ( this.components.Length != other.components.Length )
            {
                return false;
            }

            for ( var i = 0; i < this.components.Length; i++ )
            {
                if ( !ComponentEquals( this.components[i], other.components[i] ) )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// True when every name of this path matches the start of the given path; equal paths
        /// count, and an empty path is a prefix of every path.
        /// </summary>
        internal bool IsPrefixOf( PropertyPath path )
        {
            if ( this.components == null )
            {
                return true;
            }

            if ( path.components == null )
            {
                return false;
            }

            if ( this.components.Length > path.components.Length )
            {
                return false;
            }

            for ( var i = 0; i < this.components.Length; i++ )
            {
                if ( !ComponentEquals( this.components[i], path.components[i] ) )
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Strict variant: the given path must be longer, so equal paths and an empty target both
        /// return false.
        /// </summary>
        internal bool IsPrefixOfNotEqual( PropertyPath path )
        {
            if ( path.components == null )
            {
                return false;
            }

            if ( this.components == null )
            {
                return true;
            }

            if ( this.components.Length >= path.components.Length )
            {
                return false;
            }

            for ( var i = 0; i < this.components.Length; i++ )
            {
                if ( !ComponentEquals( this.components[i], path.components[i] ) )
                {
                    return false;
                }
            }

            return true;
        }

        internal bool StartsWith( PropertyPath path )
        {
            return path.IsPrefixOf( this );
        }

        internal bool StartsWithNotEqual( PropertyPath path )
        {
            return path.IsPrefixOfNotEqual( this );
        }

        /// <summary>
        /// Drops the first count names; for example "A.B.C" with count 1 yields "B.C".
        /// </summary>
        internal PropertyPath TrimStart( int count )
        {
            return new PropertyPath( this.components, count, this.components.Length - count );
        }

        /// <summary>
        /// Drops the last count names; for example "A.B.C" with count 1 yields "A.B".
        /// </summary>
        internal PropertyPath TrimEnd( int count )
        {
            return new PropertyPath( this.components, 0, this.components.Length - count );
        }

        internal PropertyPath Append( string component )
        {
            // The parameterless call goes to the params constructor with an empty array; its
            // fields are overwritten below.
            var appended = new PropertyPath();

            var newComponents = new string[this.Length + 1];

            var n = 0;
            for ( ; n < this.Length; n++ )
            {
                // Existing entries are already interned and are copied as they are.
                newComponents[n] = this.components[n];
            }

            newComponents[n] = InternComponent( component );

            appended.components = newComponents;
            appended.hashCode = InitializeHashCode( newComponents );
            return appended;
        }

        internal PropertyPath Append( params string[] components )
        {
            var appended = new PropertyPath();

            var newComponents = new string[this.Length + components.Length];

            var m = 0;
            for ( ; m < this.Length; m++ )
            {
                newComponents[m] = this.components[m];
            }

            var k = 0;
            // The loop header advances m and the body advances k, so both move once per appended
            // name.
            for ( ; k < components.Length; m++ )
            {
                newComponents[m] = InternComponent( components[k] );
                k++;
            }

            appended.components = newComponents;
            appended.hashCode = InitializeHashCode( newComponents );
            return appended;
        }

        /// <summary>
        /// Returns this path formatted as a dot-separated string.
        /// </summary>
        /// <returns>Path formatted as a string..</returns>
        public override string ToString()
        {
            if ( this.components == null )
            {
                // The empty path prints as an empty string.
                return "";
            }
            else if ( this.components.Length == 1 )
            {
                // A single name is returned directly without allocating a builder.
                return this.components[0];
            }
            else
            {
                // Joins names with dots; for example ("A", "B", "C") becomes "A.B.C".
                var builder = new StringBuilder();

                for ( var i = 0; i < this.components.Length; i++ )
                {
                    if ( i != 0 )
                    {
                        builder.Append( '.' );
                    }

                    builder.Append( this.components[i] );
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Initializes a new <see cref="PropertyPath"/>. Exists for serialization purposes only.
        /// </summary>
        protected PropertyPath( PortableFormatterConstructorContext context ) { }

        /// <summary>
        /// Creates an instance through the protected constructor, then assigns the name array;
        /// interning and the hash are restored by the OnDeserialized callback.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments,
                IArgumentsWriter initializationArguments )
            {
                var path = (PropertyPath) obj;
                initializationArguments.SetValue( "components", path.components, "PostSharp.Patterns.Model.PropertyPath" );
            }

            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                var path = (PropertyPath) obj;
                path.components = initializationArguments.GetValue<string[]>( "components", "PostSharp.Patterns.Model.PropertyPath" );
            }

            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                return new PropertyPath( (PortableFormatterConstructorContext) null );
            }
        }
    }
}
