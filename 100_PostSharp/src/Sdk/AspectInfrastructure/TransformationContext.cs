#if !WEAVER
using System;
using PostSharp.Sdk.CodeModel;
using MethodSemantics = PostSharp.Sdk.CodeModel.MethodSemantics;

namespace PostSharp.Sdk.AspectInfrastructure;
public class TransformationContext : ICloneable
{
    internal TransformationContext(MetadataDeclaration originalTargetElement, MetadataDeclaration targetElement,
        MethodSemantics semantic, PipelineTransversalState transversalState)
    {
        this.TargetElement = targetElement;
        this.OriginalTargetElement = originalTargetElement;
        this.TransversalState = transversalState;
        this.MethodSemantic = semantic;
    }

    /// <summary>
    /// Gets a value indicating the semantic of the method when the
    /// reflection context is a method.
    /// </summary>
    public MethodSemantics MethodSemantic { get; }

    /// <summary>
    /// Gets the ordinal of the current item in the collection.
    /// </summary>
    public int Ordinal { get; internal set; }

    /// <summary>
    /// Gets the original element referenced by the current context.
    /// </summary>
    public MetadataDeclaration OriginalTargetElement { get; }

    /// <summary>
    /// Gets the current element referenced by the current context.
    /// </summary>
    public MetadataDeclaration TargetElement { get; }

    /// <summary>
    /// Gets the <see cref="PipelineTransversalState"/> object, which provides
    /// information about the current stage of the current pipeline.
    /// </summary>
    public PipelineTransversalState TransversalState { get; }

    /// <summary>
    /// Indicates that the current aspect instance should return a symbol join point instead of a normal join point instance.
    /// </summary>
    public bool MustAddSymJoinPoint { get; internal set; }

    /// <summary>
    /// Creates a copy of this <see cref="TransformationContext"/> object.
    /// </summary>
    /// <returns>A similar instance of <see cref="TransformationContext"/>.</returns>
    public virtual object Clone()
    {
        return MemberwiseClone();
    }
}
#endif
