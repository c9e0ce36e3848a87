using System;
using System.Collections.Generic;
using System.IO;
using PostSharp.Reflection;
using PostSharp.Serialization;
using Xunit;

namespace PostSharp.Tests
{
    // The serializers below are written the way the weaver generates them for [PSerializable] types.
    public class PortableFormatterTests
    {
        public enum Color
        {
            Red,
            Green
        }

        [PSerializable]
        [Serializer( typeof(Node.Serializer) )]
        public sealed class Node
        {
            public string Name;
            public Node Next;
            public List<Node> Children = new List<Node>();
            public Color Color;
            public Point Position;
            public Dictionary<string, object> Tags;

            public Node( string name )
            {
                this.Name = name;
            }

            private Node( PortableFormatterConstructorContext context )
            {
            }

            public sealed class Serializer : ReferenceTypeSerializer
            {
                public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
                {
                    return new Node( (PortableFormatterConstructorContext) null );
                }

                public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
                {
                    Node node = (Node) obj;
                    initializationArguments.SetValue( "Name", node.Name, "Node" );
                    initializationArguments.SetValue( "Next", node.Next, "Node" );
                    initializationArguments.SetValue( "Children", node.Children, "Node" );
                    initializationArguments.SetValue( "Color", node.Color, "Node" );
                    initializationArguments.SetValue( "Position", node.Position, "Node" );
                    initializationArguments.SetValue( "Tags", node.Tags, "Node" );
                }

                public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
                {
                    Node node = (Node) obj;
                    node.Name = initializationArguments.GetValue<string>( "Name", "Node" );
                    node.Next = initializationArguments.GetValue<Node>( "Next", "Node" );
                    node.Children = initializationArguments.GetValue<List<Node>>( "Children", "Node" );
                    node.Color = initializationArguments.GetValue<Color>( "Color", "Node" );
                    node.Position = initializationArguments.GetValue<Point>( "Position", "Node" );
                    node.Tags = initializationArguments.GetValue<Dictionary<string, object>>( "Tags", "Node" );
                }
            }
        }

        [Serializer( typeof(Point.Serializer) )]
        public struct Point
        {
            public int X, Y;

            public sealed class Serializer : ValueTypeSerializer<Point>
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

        private static object RoundTrip( object value )
        {
            MemoryStream stream = new MemoryStream();
            new PortableFormatter().Serialize( value, stream );
            stream.Position = 0;
            return new PortableFormatter().Deserialize( stream );
        }

        [Fact]
        public void GraphWithSharedReferencesAndCyclesRoundTrips()
        {
            Node a = new Node( "a" ) { Color = Color.Green, Position = new Point { X = 1, Y = 2 } };
            Node b = new Node( "b" ) { Next = a };
            a.Next = b;
            a.Children.Add( b );
            a.Children.Add( b );
            a.Tags = new Dictionary<string, object> { { "self", a }, { "when", new DateTime( 2020, 1, 2 ) }, { "type", typeof(Node) } };

            Node copy = (Node) RoundTrip( a );

            Assert.NotSame( a, copy );
            Assert.Equal( "a", copy.Name );
            Assert.Equal( "b", copy.Next.Name );
            Assert.Same( copy, copy.Next.Next );
            Assert.Same( copy.Next, copy.Children[0] );
            Assert.Same( copy.Children[0], copy.Children[1] );
            Assert.Equal( Color.Green, copy.Color );
            Assert.Equal( 2, copy.Position.Y );
            Assert.Same( copy, copy.Tags["self"] );
            Assert.Equal( new DateTime( 2020, 1, 2 ), copy.Tags["when"] );
            Assert.Equal( typeof(Node), copy.Tags["type"] );
        }

        [PSerializable]
        public sealed class NotWoven
        {
        }

        [Fact]
        public void TypesWithoutSerializerAreRejected()
        {
            PortableSerializationException e = Assert.Throws<PortableSerializationException>( () => RoundTrip( new NotWoven() ) );
            Assert.Contains( "not woven", e.Message );
            Assert.Throws<PortableSerializationException>( () => RoundTrip( new object[] { new Uri( "http://localhost/" ) } ) );
        }

        [Serializer( typeof(Pair.Serializer) )]
        public sealed class Pair
        {
            public Pair Other;

            public sealed class Serializer : ReferenceTypeSerializer
            {
                public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
                {
                    return new Pair { Other = constructorArguments.GetValue<Pair>( "other" ) };
                }

                public override void SerializeObject( object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments )
                {
                    constructorArguments.SetValue( "other", ( (Pair) obj ).Other );
                }

                public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
                {
                }
            }
        }

        [Fact]
        public void CyclesThroughConstructorArgumentsAndCorruptStreamsAreRejected()
        {
            Pair p = new Pair();
            p.Other = new Pair { Other = p };
            Assert.Throws<PortableSerializationException>( () => RoundTrip( p ) );

            Assert.Throws<PortableSerializationException>( () => new PortableFormatter().Deserialize( new MemoryStream( new byte[] { 1, 2, 3, 4 } ) ) );
        }
    }
}
