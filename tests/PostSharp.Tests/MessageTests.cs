using System.Collections.Generic;
using System.Reflection;
using PostSharp.Extensibility;
using Xunit;

namespace PostSharp.Tests
{
    [Collection( "MessageSink" )]
    public class MessageTests
    {
        private sealed class ListSink : IMessageSink
        {
            public readonly List<Message> Messages = new List<Message>();

            public void Write( Message message )
            {
                this.Messages.Add( message );
            }
        }

        private sealed class TestDispenser : MessageDispenser
        {
            public TestDispenser() : base( "TST" )
            {
            }

            protected override string GetMessage( int number )
            {
                switch ( number )
                {
                    case 1:
                        return "Cannot apply {0} to {1}.";
                    default:
                        return null;
                }
            }
        }

        private static readonly MessageSource source = new MessageSource( "Test", new TestDispenser() );

        [Fact]
        public void MessageSourceFormatsTheDispensedTextAndSendsItToTheSink()
        {
            ListSink sink = new ListSink();
            MessageSource.MessageSink = sink;
            try
            {
                MethodBase method = MethodBase.GetCurrentMethod();
                source.Write( method, SeverityType.Error, "TST0001", "Aspect", 42 );
                source.Write( MessageLocation.Explicit( "a.cs", 3, 4 ), SeverityType.Warning, "TST0002", "x", null );

                Assert.Equal( 2, sink.Messages.Count );
                Message first = sink.Messages[0];
                Assert.Equal( "Cannot apply Aspect to 42.", first.MessageText );
                Assert.Equal( SeverityType.Error, first.Severity );
                Assert.Equal( "Test", first.Source );
                Assert.Same( method, first.Location.CodeElement );

                // No text for this number: the message keeps the identifier and the arguments.
                Message second = sink.Messages[1];
                Assert.Equal( "TST0002: x, null", second.MessageText );
                Assert.Equal( "a.cs(3,4): warning TST0002: TST0002: x, null", second.ToString() );
            }
            finally
            {
                MessageSource.MessageSink = null;
            }
        }

        [Fact]
        public void FatalMessageIsWrittenThenThrows()
        {
            ListSink sink = new ListSink();
            MessageSource.MessageSink = sink;
            try
            {
                Assert.Throws<MessageException>( () => source.Write( SeverityType.Fatal, "TST0001", "A", "B" ) );
                Assert.Single( sink.Messages );
            }
            finally
            {
                MessageSource.MessageSink = null;
            }
        }
    }
}
