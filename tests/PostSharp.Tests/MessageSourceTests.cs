/*
 * Checks that a MessageSource sends each message it writes to the static
 * MessageSource.MessageSink. The message text comes from the dispenser when it knows the message
 * number, and is otherwise built from the id and the arguments. The test swaps in a recording sink
 * and restores the previous sink in a finally block, because the sink is static state shared by
 * every MessageSource.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;
using Xunit;

namespace PostSharp.Tests
{
    public class MessageSourceTests
    {
        private class Dispenser : MessageDispenser
        {
            /// <summary>
            /// Going by the assertions, the "TT" prefix routes ids such as "TT0007" to this
            /// dispenser's GetMessage with the number after the prefix.
            /// </summary>
            public Dispenser() : base( "TT" ) { }

            /// <summary>
            /// Gives text only for number 7. For "TT0008" the null answer makes the source fall
            /// back to the id followed by the arguments, giving "TT0008: x, 2".
            /// </summary>
            protected override string GetMessage( int number ) => number == 7 ? "Cannot apply [{0}] to '{1}'." : null;
        }

        private class Sink : IMessageSink
        {
            public readonly List<Message> Messages = new List<Message>();

            public void Write( Message message ) => this.Messages.Add( message );
        }

        [Fact]
        public void MessagesGoToTheSinkWithTheDispenserTextOrTheirIdAndArguments()
        {
            var sink = new Sink();
            var previous = MessageSource.MessageSink;
            MessageSource.MessageSink = sink;
            try
            {
                var source = new MessageSource( "Test", new Dispenser() );
                source.Write( MessageLocation.Explicit( "a.cs", 3, 4 ), SeverityType.Error, "TT0007", "Foo", "Bar" );
                // The Type overload yields a location whose CodeElement is that same Type object.
                source.Write( typeof(MessageSourceTests), SeverityType.Warning, "TT0008", "x", 2 );
                // With no location argument, the message carries the shared
                // MessageLocation.Unknown instance, which is checked by reference.
                source.Write( SeverityType.Info, "OTHER1" );
            }
            finally
            {
                // Runs even if a Write throws, so a failing case cannot leave the recording sink
                // installed for later tests.
                MessageSource.MessageSink = previous;
            }

            Assert.Equal( 3, sink.Messages.Count );
            Assert.Equal( "Cannot apply [Foo] to 'Bar'.", sink.Messages[0].MessageText );
            Assert.Equal( "a.cs", sink.Messages[0].Location.File );
            Assert.Equal( 3, sink.Messages[0].Location.StartLine );
            Assert.Equal( "Test", sink.Messages[0].Source );
            Assert.Equal( "TT0008: x, 2", sink.Messages[1].MessageText );
            Assert.Same( typeof(MessageSourceTests), sink.Messages[1].Location.CodeElement );
            Assert.Equal( "OTHER1", sink.Messages[2].MessageText );
            Assert.Same( MessageLocation.Unknown, sink.Messages[2].Location );
        }
    }
}
