using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// A transformation applied by a <see cref="TransformationPipeline"/> to an element.
    /// </summary>
    public interface ITransformationInstance
    {
    }

    /// <summary>
    /// A transformation that takes part in the ordering of transformations on an element.
    /// </summary>
    public interface IDependencyTransformationInstance : ITransformationInstance, IAspectDependencyObject
    {
    }

    /// <summary>
    /// A transformation that changes the structure of the module (members, types) and not a method body.
    /// </summary>
    public interface IStructuralTransformationInstance : ITransformationInstance
    {
        void Implement( TransformationContext context );
    }

    /// <summary>
    /// A transformation that applies to the semantics (getter, setter, adder…) it names.
    /// </summary>
    public interface IExtendedSemanticsTransformationInstance : ITransformationInstance
    {
        MethodSemantics SupportedSemantics { get; }
    }

    /// <summary>
    /// What a method-body transformation requires of the pipeline.
    /// </summary>
    [Flags]
    public enum MethodBodyTransformationOptions
    {
        None = 0,
        CreateMethodBody = 1,
        CreateBranch = 2,
        StateMachineAware = 4,
        YieldResumeAware = 8,
        UseBindingType = 16,
        RequiresAsyncCallId = 32,
        RequiresAwaitedMethod = 64,
        RequiresAwaitedTask = 128,
        RequiresCustomAwaiter = 256,

        // Asked by the logging plug-in's method transformation (116); no code of this build reads them.
        DoNotSubstitute = 512,
        DoNotCopyToAsyncStateMachine = 1024,
        DoNotDuplicateFinallyBlocks = 2048
    }
}
