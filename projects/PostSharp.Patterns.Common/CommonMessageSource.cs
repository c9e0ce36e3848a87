/*
 * Supplies the text of the build-time messages that the pattern libraries share, through one
 * instance of a message source built over a private dispenser. The dispenser turns a message
 * number into a composite format string. The {0}, {1} and {2} placeholders in that string are
 * filled from the arguments given when the message is emitted.
 */
using PostSharp.Extensibility;

namespace PostSharp.Patterns
{
    /// <summary>
    /// Source of the build-time messages (errors and warnings) that the pattern libraries share, keys "COM" followed
    /// by a number (the relationships of aggregatable objects).
    /// </summary>
    [ExplicitCrossPackageInternal]
    internal sealed class CommonMessageSource : MessageSource
    {
        /// <summary>
        /// This is the single instance; the constructor is private, so no other instance can be
        /// made.
        /// </summary>
        public static readonly CommonMessageSource Instance = new CommonMessageSource();

        private CommonMessageSource() : base( "PostSharp.Patterns.Common", new Dispenser() )
        {
        }

        private sealed class Dispenser : MessageDispenser
        {
            public Dispenser() : base( "COM" )
            {
            }

            /// <summary>
            /// For example, number 13 gives a string with three placeholders: the attribute name,
            /// the marked member and its declaring type.
            /// </summary>
            protected override string GetMessage( int number )
            {
                switch ( number )
                {
                    case 1:
                        return "{0} carries more than one of the [Child], [Reference] and [Parent] attributes.";

                    case 2:
                        return "The field or property {1} of the aggregatable type {0} must be marked [Child], [Reference] or [Parent].";

                    case 3:
                        return "The [{0}] attribute cannot be applied to {1}: only fields and automatic properties can be marked.";

                    case 4:
                        return "The [{0}] attribute cannot be applied to {1}: values of its type take part in no relationship.";

                    case 7:
                        return "The relationship that the attribute of {0} gives is not possible for the type of {0}.";

                    case 8:
                        return "The field {0} is of a framework collection type, which cannot be a child: use an interface type, or AdvisableCollection, AdvisableDictionary or AdvisableHashSet.";

                    case 9:
                        return "The child {0} is a read-only field of a value type: its changes cannot be tracked.";

                    case 12:
                        return "The [{0}] attribute cannot be applied to the static member {1}.";

                    case 13:
                        return "The [{0}] attribute is applied to {1}, but its declaring type {2} is not aggregatable.";

                    case 14:
                        return "The collection {1} of {0} is marked neither [Child], [Reference] nor [Parent].";

                    // Numbers 5, 6, 10 and 11, any number above 14, and zero or negative numbers
                    // have no text here and give null.
                    default:
                        return null;
                }
            }
        }
    }
}
