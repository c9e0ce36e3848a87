/*
 * Flags controlling how reflection-style names of types and members are formatted, with grouped
 * fields and preset combinations for XML documentation, symbol files, serialized values and
 * signatures.
 */
using System;

namespace PostSharp.Sdk.CodeModel
{
    [Flags]
    public enum ReflectionNameOptions
    {
        None = 0,
        UseAssemblyName = 1,

        /// <summary>
        /// Angle brackets are zero, the default; read the bracket style as (value &amp;
        /// GenericBracketsMask).
        /// </summary>
        AngleGenericBrackets = 0,
        SquareGenericBrackets = 2,
        CurlGenericBrackets = 4,
        GenericBracketsMask = SquareGenericBrackets | CurlGenericBrackets,

        IgnoreGenericTypeDefParameters = 0x0008,

        /// <summary>
        /// DefaultContext is zero; ContextMask extracts which context applies.
        /// </summary>
        DefaultContext = 0,
        MethodParameterContext = 0x0010,
        GenericArgumentContext = 0x0020,
        ContextMask = MethodParameterContext | GenericArgumentContext,

        UseOrdinalsForGenerics = 0x0040,
        SkipNamespace = 0x0080,

        XmlDoc = 0x0100,
        XmlDocOptions = XmlDoc | IgnoreGenericTypeDefParameters | CurlGenericBrackets,
        XmlDocPrefix = 0x0200,

        SymFile = 0x0400,
        SymFileOptions = SymFile,

        SerializedValue = 0x0800,
        UseAssemblyNameForTypeRefOnly = 0x1000,
        /// <summary>
        /// Includes SquareGenericBrackets and UseAssemblyName, so this preset selects square
        /// brackets and sets UseAssemblyName.
        /// </summary>
        SerializedValueOptions = SerializedValue | IgnoreGenericTypeDefParameters | SquareGenericBrackets | UseAssemblyName,

        UseIntrinsicNames = 0x2000,
        SkipMemberName = 0x4000,
        UseCStylePointerModifier = 0x8000,
        SignatureOptions = UseCStylePointerModifier | SkipMemberName | UseIntrinsicNames | UseOrdinalsForGenerics | IgnoreGenericTypeDefParameters,

        XmlDocSkipParameterSpaces = 0x10000
    }
}
