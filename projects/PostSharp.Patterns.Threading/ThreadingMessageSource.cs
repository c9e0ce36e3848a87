/*
 * Holds the texts of the threading library's build-time messages as one shared message source. Its
 * dispenser turns a message number into a format string whose {0} and {1} are filled with the
 * names of the elements involved.
 */
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Source of the build-time messages of the threading library, keys "THR" followed by a number.
    /// </summary>
    internal sealed class ThreadingMessageSource : MessageSource
    {
        /// <summary>
        /// The constructor is private, so this field is the only instance.
        /// </summary>
        public static readonly ThreadingMessageSource Instance = new ThreadingMessageSource();

        private ThreadingMessageSource() : base( "PostSharp.Patterns.Threading", new Dispenser() )
        {
        }

        private sealed class Dispenser : MessageDispenser
        {
            /// <summary>
            /// The prefix and the number together form the message key.
            /// </summary>
            public Dispenser() : base( "THR" )
            {
            }

            protected override string GetMessage( int number )
            {
                switch ( number )
                {
                    case 8:
                        return "The type {0} cannot have the public or internal field {1} because its threading model controls every access to its state.";

                    case 15:
                        return "The observer lock cannot be applied to the event {0}.";

                    case 16:
                        return "The method {0} of {1} must be annotated with an access-level attribute such as [Reader] or [Writer].";

                    case 21:
                        return "The method {0} has more than one access-level attribute.";

                    // A number with no text here gives null.
                    default:
                        return null;
                }
            }
        }
    }
}
