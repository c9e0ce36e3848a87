/*
 * Adds an OnInstanceInitialized method semantic outside the standard bits, an All mask including
 * it, and a test for that extended value.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    public static class ExtendedMethodSemantics
    {
        public const MethodSemantics OnInstanceInitialized = (MethodSemantics)0x0040;

        public const MethodSemantics All = MethodSemantics.Getter | MethodSemantics.Setter | MethodSemantics.Other | MethodSemantics.AddOn | MethodSemantics.RemoveOn | MethodSemantics.Fire | OnInstanceInitialized;

        public static bool IsExtended(MethodSemantics semantic)
        {
            // An equality test, not a bit test: Getter | OnInstanceInitialized is not extended.
            return semantic == OnInstanceInitialized;
        }
    }
}
