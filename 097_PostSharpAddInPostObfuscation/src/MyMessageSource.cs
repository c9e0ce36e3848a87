/*
 * Provides the message source that the remapping and stack-frame tasks use to report errors,
 * warnings and info; callers write a code such as "PSDF05", and GetMessage turns its number into a
 * format string.
 */
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.AddIn.PostObfuscation
{
    internal static class MyMessageSource
    {
        public static readonly SdkMessageSource Source = new SdkMessageSource("PostObfuscation.Remap",
                                                                              new MyMessageDispenser());

        private class MyMessageDispenser : MessageDispenser
        {
            /// <summary>
            /// Codes written elsewhere carry this prefix followed by a case number below; for
            /// example, "PSDF05" is the warning for a module with no name-table resource.
            /// </summary>
            public MyMessageDispenser() : base( "PSDF" )
            {
            }

            protected override string GetMessage( int number )
            {
                switch ( number )
                {
                    case 1:
                        return "The resource {0} has an invalid header.";

                    case 2:
                        return "The resource contains an invalid token";

                    case 3:
                        return "Cannot map the member \"{0}\".";

                    case 4:
                        // Placeholders follow the caller's argument order: RemapTask passes the
                        // original member, the new member and the index, so entry 3 prints as "3:
                        // original -> 'new'".
                        return "{2}: {0} -> '{1}'";

                    case 5:
                        return "This module does not need to be post-processed after Dotfuscator.";

                    case 6:
                        return "The {0} '{1}' has been stripped by the obfuscator.";

                    case 7:
                        return "Cannot find the type '{0}' in the unobfuscated domain.";

                    case 8:
                        return "Cannot find the {0} '{1}' with signature '{2}' in type '{3}'.";

                    case 9:
                        return "The ObfuscatorType property should be set when the Obfuscator property equals Other.";

                    case 10:
                        return "The value of the ObfuscatorType is not a qualified type name.";

                }
                // Any number without a case yields null.
                return null;
            }
        }

    }
}
