/*
 * Round-trips object graphs through PortableFormatter and checks which inputs it rejects. Node and
 * Point have hand-written serializers in the shape the weaver generates. Node writes all of its
 * fields as initialization arguments, so each instance is created before its fields are read and
 * references back to it can resolve. Point writes its fields as constructor arguments. Settings
 * has no serializer, so the formatter reads its fields itself, skips the [PNonSerialized] field
 * and calls OnDeserialized. RoundTrip serializes with one formatter and deserializes with a
 * separate instance after rewinding the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PostSharp.Serialization;
using Xunit;

namespace PostSharp.Tests
{
    public class PortableFormatterTests
    {
        public enum Color
        {
            Red,
            Blue
        }

        // A [PSerializable] class with the serializer that the weaver generates for it.
        [PSerializable]
        [Serializer( typeof(Node.Serializer) )]
        public class Node
        {
            public string Name;
            public Node Next;
            public List<Node> Children = new List<Node>();
            public Point Position;
            public Color Color;

            public Node( string name )
            {
                this.Name = name;
            }

            /// <summary>
            /// An empty body, so a node built here holds only its field initializers (an empty
            /// Children list and a null Name) until DeserializeFields overwrites them.
            /// </summary>
            protected Node( PortableFormatterConstructorContext context )
            {
            }

            public class Serializer : ReferenceTypeSerializer
            {
                public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
                {
                    // The cast picks this constructor over Node(string), since a bare null would
                    // match both.
                    return new Node( (PortableFormatterConstructorContext) null );
                }

                /// <summary>
                /// Leaves constructorArguments empty. With every field written as an initialization
                /// argument, the cycle a.Next = b, b.Next = a can be rebuilt, because both nodes
                /// exist before any field is read.
                /// </summary>
                public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
                {
                    var node = (Node) obj;
                    // Each value is keyed by field name plus the same type-name string, and
                    // DeserializeFields reads with that exact pair, so renaming one side breaks
                    // the pairing.
                    initializationArguments.SetValue( "Name", node.Name, "PostSharp.Tests.PortableFormatterTests.Node" );
                    initializationArguments.SetValue( "Next", node.Next, "PostSharp.Tests.PortableFormatterTests.Node" );
                    initializationArguments.SetValue( "Children", node.Children, "PostSharp.Tests.PortableFormatterTests.Node" );
                    initializationArguments.SetValue( "Position", node.Position, "PostSharp.Tests.PortableFormatterTests.Node" );
                    initializationArguments.SetValue( "Color", node.Color, "PostSharp.Tests.PortableFormatterTests.Node" );
                }

                public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
                {
                    var node = (Node) obj;
                    node.Name = initializationArguments.GetValue<string>( "Name", "PostSharp.Tests.PortableFormatterTests.Node" );
                    node.Next = initializationArguments.GetValue<Node>( "Next", "PostSharp.Tests.PortableFormatterTests.Node" );
                    // Replaces the list made by the field initializer with the deserialized one
                    // rather than adding to it.
                    node.Children = initializationArguments.GetValue<List<Node>>( "Children", "PostSharp.Tests.PortableFormatterTests.Node" );
                    node.Position = initializationArguments.GetValue<Point>( "Position", "PostSharp.Tests.PortableFormatterTests.Node" );
                    node.Color = initializationArguments.GetValue<Color>( "Color", "PostSharp.Tests.PortableFormatterTests.Node" );
                }
            }
        }

        [PSerializable]
        [Serializer( typeof(Point.Serializer) )]
        public struct Point
        {
            public int X;
            public int Y;

            /// <summary>
            /// A value type has no identity to share, so both fields go through
            /// constructorArguments and DeserializeObject builds the whole value in one step.
            /// </summary>
            public class Serializer : ValueTypeSerializer<Point>
            {
                public override void SerializeObject( Point value, IArgumentsWriter constructorArguments )
                {
                    constructorArguments.SetValue( "X", value.X );
                    constructorArguments.SetValue( "Y", value.Y );
                }

                public override Point DeserializeObject( IArgumentsReader constructorArguments )
                {
                    return new Point { X = constructorArguments.GetValue<int>( "X" ), Y = constructorArguments.GetValue<int>( "Y" ) };
                }
            }
        }

        // A [PSerializable] class whose serializer the weaver has not generated: the formatter reads its fields.
        [PSerializable]
        public class Settings : ISerializationCallback
        {
            /// <summary>
            /// Both dictionary values point into the same Node graph, so the copy must keep them as
            /// shared references, not duplicates.
            /// </summary>
            public Dictionary<string, Node> Nodes = new Dictionary<string, Node>();
            public Type Kind;

            /// <summary>
            /// Excluded from the stream: the copy's Cache is null rather than "cached", which shows
            /// the field initializer does not run for the rebuilt Settings.
            /// </summary>
            [PNonSerialized]
            public string Cache = "cached";

            public bool Deserialized;

            /// <summary>
            /// Sets the flag the test asserts, which shows the formatter called the callback on the
            /// copy.
            /// </summary>
            void ISerializationCallback.OnDeserialized() => this.Deserialized = true;

            void ISerializationCallback.OnSerializing()
            {
            }
        }

        private static T RoundTrip<T>( T value )
        {
            var stream = new MemoryStream();
            new PortableFormatter().Serialize( value, stream );
            // Without rewinding, Deserialize would start reading at the end of what Serialize
            // wrote.
            stream.Position = 0;
            return (T) new PortableFormatter().Deserialize( stream );
        }

        [Fact]
        public void GraphWithSharedReferencesAndCyclesComesBackWhole()
        {
            // Blue and Y = 2 let the test check that the enum and the struct survive inside a
            // reference type.
            var a = new Node( "a" ) { Position = new Point { X = 1, Y = 2 }, Color = Color.Blue };
            var b = new Node( "b" ) { Next = a };
            // Closes the cycle a → b → a through Next.
            a.Next = b;
            a.Children.Add( b );
            // a lists itself as a child, a self-reference through a collection.
            a.Children.Add( a );
            var settings = new Settings { Kind = typeof(Node) };
            settings.Nodes["first"] = a;
            settings.Nodes["second"] = b;

            Settings copy = RoundTrip( settings );

            Node a2 = copy.Nodes["first"];
            Node b2 = copy.Nodes["second"];
            // A distinct object, yet the Assert.Same checks below show every shared reference and
            // cycle maps onto the same copied instance.
            Assert.NotSame( a, a2 );
            Assert.Equal( "a", a2.Name );
            Assert.Same( b2, a2.Next );
            Assert.Same( a2, b2.Next );
            Assert.Same( b2, a2.Children[0] );
            Assert.Same( a2, a2.Children[1] );
            Assert.Equal( 2, a2.Position.Y );
            Assert.Equal( Color.Blue, a2.Color );
            // A Type value comes back as the identical runtime Type object.
            Assert.Same( typeof(Node), copy.Kind );
            Assert.Null( copy.Cache );
            Assert.True( copy.Deserialized );
        }

        /// <summary>
        /// Has neither [PSerializable] nor a serializer, so Serialize rejects it.
        /// </summary>
        public class NotSerializable
        {
        }

        [PSerializable]
        [Serializer( typeof(SelfReferencing.Serializer) )]
        public class SelfReferencing
        {
            public SelfReferencing Self;

            /// <summary>
            /// Writes Self as a constructor argument, so CreateInstance needs the Self object
            /// before the object being created exists.
            /// </summary>
            public class Serializer : ReferenceTypeSerializer
            {
                public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
                    => new SelfReferencing { Self = constructorArguments.GetValue<SelfReferencing>( "Self" ) };

                public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
                    => constructorArguments.SetValue( "Self", ( (SelfReferencing) obj ).Self );

                public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
                {
                }
            }
        }

        [Fact]
        public void ObjectsTheFormatterCannotRebuildAreRejected()
        {
            // Rejected when serializing, before any bytes would be read back.
            Assert.Throws<PortableSerializationException>( () => new PortableFormatter().Serialize( new NotSerializable(), new MemoryStream() ) );

            // A cycle through constructor arguments cannot be read back: the object does not exist yet.
            var self = new SelfReferencing();
            self.Self = self;
            // self.Self is the object itself, so its constructor argument is the very object still
            // being built, and the round trip throws.
            Assert.Throws<PortableSerializationException>( () => RoundTrip( self ) );

            // A stream the formatter never wrote must fail with the formatter's own exception
            // type.
            Assert.Throws<PortableSerializationException>( () => new PortableFormatter().Deserialize( new MemoryStream( new byte[] { 1, 2, 3, 4, 5 } ) ) );
        }
    }
}
