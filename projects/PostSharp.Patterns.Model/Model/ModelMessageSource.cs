/*
 * Supplies the text of the model library's numbered build-time messages. A single shared
 * MessageSource uses a dispenser that maps a message number to a format string with {0} and {1}
 * placeholders.
 */
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Model.Common
{
    /// <summary>
    /// Source of the build-time messages (errors and warnings) of the model library, keys "DOM" followed by a number.
    /// </summary>
    internal sealed class ModelMessageSource : MessageSource
    {
        /// <summary>
        /// The constructor is private, so this field holds the only instance.
        /// </summary>
        public static readonly ModelMessageSource Instance = new ModelMessageSource();

        private ModelMessageSource() : base( "PostSharp.Patterns.Model", new Dispenser() )
        {
        }

        private sealed class Dispenser : MessageDispenser
        {
            public Dispenser() : base( "DOM" )
            {
            }

            /// <summary>
            /// Only numbers 4, 21, 22 and 26 have text, and every other number returns null:
            /// GetMessage(5) gives null, while GetMessage(22) gives a string with two placeholders.
            /// </summary>
            protected override string GetMessage( int number )
            {
                switch ( number )
                {
                    case 4:
                        return "The method {0} cannot be marked as pure because one of its parameters is neither immutable nor of type object.";

                    case 21:
                        return "The field {0} of a recordable class has a value type that is neither primitive nor immutable, so its changes cannot be recorded.";

                    case 22:
                        return "The field {0} is a child of a recordable class, but its type {1} is not recordable.";

                    case 26:
                        return "The method {0} of a recordable class cannot be an async method or an iterator.";

                    default:
                        return null;
                }
            }
        }
    }
}
