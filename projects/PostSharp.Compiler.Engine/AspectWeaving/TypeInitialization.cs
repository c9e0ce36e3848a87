using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// The initializers into which a <see cref="ITypeInitializationClient"/> emits code (given when the client is
    /// registered with the type-initialization manager).
    /// </summary>
    [Flags]
    public enum TypeInitializationClientScopes
    {
        None = 0,
        Static = 1,
        Instance = 2,
        InstanceStage2 = 4,
        OnInstanceConstructed = 8,
        BeforeInstanceConstructor = 16,
        Module = 32,
        Type = Static | Instance
    }

    /// <summary>
    /// Emits code into the initializers of a type or of the module, in the order of their dependencies.
    /// </summary>
    public interface ITypeInitializationClient : IAspectDependencyObject
    {
        void Emit( InstructionWriter writer, InstructionBlock block, TypeInitializationClientScopes scope );

        /// <summary>
        /// Whether the code may run in a static constructor of a type marked <c>beforefieldinit</c>.
        /// </summary>
        bool IsBeforeFieldInitSupported { get; }
    }

    /// <summary>
    /// Emits code into the method that initializes the aspects of a memberwise clone: the first delegate loads the
    /// clone, the second the original.
    /// </summary>
    public interface ITypeInitializationCloneClient : IAspectDependencyObject
    {
        void Emit( InstructionWriter writer, Action<InstructionWriter> emitLoadClone, Action<InstructionWriter> emitLoadOriginal );
    }
}
