/*
 * Enumerates the outcomes of checking an assembly against a requested identity, from None (the
 * zero default) through specific mismatch reasons to Success.
 */
using PostSharp.Extensibility;
using PostSharp.Platform;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using System.Runtime.Versioning;

namespace PostSharp.Sdk.CodeModel.Binding
{
    public enum AssemblyMatchResult
    {
        None,

        ProcessorArchitectureMismatch,

        MixedAssembly,

        CannotLoadModule,

        ShouldNotLoadAssembly,

        CultureMismatch,

        PublicKeyMismatch,

        VersionMismatch,

        IncompatiblePlatform,

        FileNotFound,

        NameMismatch,

        Success
    }
}
