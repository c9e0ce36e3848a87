/*
 * Supplies the text of the build messages about [PSerializable] misuse: the shared Instance wraps
 * a dispenser that turns an integer message code into a composite format string. The strings use
 * {0} for the type the attribute is applied to and, where present, {1} for a related item such as
 * a base constructor, field, method, nesting type or serializer type. Callers must supply
 * arguments in that order for the placeholders to resolve.
 */
using PostSharp.Sdk.Serialization;
using PostSharp.Sdk.Extensibility;
using PostSharp.Extensibility;


namespace PostSharp.Sdk.Serialization
{
    [System.Reflection.Obfuscation( Exclude = true )]
    static class SerializationMessageSource
    {
        [System.Reflection.Obfuscation( Exclude = true )]
        public static readonly SdkMessageSource Instance = new SdkMessageSource( "PostSharp", new SerializationMessageDispenser() );

        /// <summary>
        /// Maps the numeric codes of this source to their message templates; the base constructor
        /// receives the fixed "SR" value.
        /// </summary>
        private class SerializationMessageDispenser : MessageDispenser
        {
            public SerializationMessageDispenser()
                : base( "SR" )
            {

            }

            /// <summary>
            /// Codes 1 through 16 each map to exactly one fixed template; any other code, including
            /// zero or a negative number, falls through the switch and yields null. A new message
            /// needs a case with an unused number, since the code is the only key.
            /// </summary>
            protected override string GetMessage( int code )
            {
                switch ( code )
                {
                    case 1:
                        return "Cannot apply [PSerializable] to type '{0}' because it is an interface.";
                    case 2:
                        return "Cannot apply [PSerializable] to type '{0}' because the base type does not have a deserializing constructor.";
                    case 3:
                        return "Cannot apply [PSerializable] to type '{0}' because the base constructor '{1}' is not accessible from '{0}'.";
                    // Only {1} appears here, so the field name still has to be passed as the
                    // second format argument, with something in position 0.
                    case 4:
                        return "Field '{1}' must not be read-only because its declaring type is [PSerializable].";
                    case 5:
                        return "Cannot apply [PSerializable] to type '{0}' because it already contains a deserializing constructor.";
                    case 6:
                        return "Cannot apply [PSerializable] to type '{0}' because the base type does not have a [PSerializable] or [Serializer] attribute.";
                    case 7:
                        return "Cannot apply [PSerializable] to type '{0}' because the serializer has not been generated on its base type.";
                    case 8:
                        return "Invalid custom attribute [PSerializable] on type '{0}': serializer type '{1}' does not derive from ReferenceTypeSerializer.";
                    case 9:
                        return "Cannot apply [PSerializable] to type '{0}' because the serializer '{1}' is not visible from '{0}'.";
                    case 10:
                        return "Invalid custom attribute [PSerializable] on type '{0}': serializer type '{1}' does not have a default constructor.";
                    case 11:
                        return "Cannot apply [PSerializable] to type '{0}' because the default constructor of '{1}' is not visible from '{0}'.";
                    // Messages 12 and 13 put the member or class that would be sealed in {0} and
                    // the type whose serializer needs to override or derive from it in {1}.
                    case 12:
                        return "Method '{0}' cannot be sealed because it must be overriden by the serializer of type '{1}'.";
                    case 13:
                        return "Class '{0}' cannot be sealed because it must be derived by the serializer of type '{1}'.";
                    case 14:
                        return "Cannot apply [PSerializable] to type '{0}' because the nesting type '{1}' is not public and is defined in another assembly.";
                    case 15:
                        return "Cannot apply [PSerializable] to type '{0}' because it is a generic type and is not public.";
                    case 16:
                        return "Cannot apply [PSerializable] to type '{0}' because it already contains a nested type named 'Serializer'.";
                }

                return null;
            }
        }
    }
}
