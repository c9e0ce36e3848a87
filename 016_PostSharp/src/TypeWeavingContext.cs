/*
 * Holds the weaving state for one target type: a dictionary of state per aspect weaver, plus a
 * TypeSource and an implementation type that are each created lazily on first request and cached
 * afterwards.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;

#pragma warning disable 649, 169

internal sealed class TypeWeavingContext 
{
    private TypeDefDeclaration implementationTypeDef;
    private readonly Func<TypeSource, TypeDefDeclaration> getImplementationType;
    private TypeSource source;
    public readonly TypeDefDeclaration TargetTypeDef;
    public readonly Dictionary<PostSharp.Sdk.AspectWeaver.AspectWeaver, WeaverState> WeaverStates = new Dictionary<PostSharp.Sdk.AspectWeaver.AspectWeaver, WeaverState>();

    public TypeWeavingContext(TypeDefDeclaration targetTypeDef, Func<TypeSource,TypeDefDeclaration> getImplementationType)
    {
        this.TargetTypeDef = targetTypeDef;
        this.getImplementationType = getImplementationType;
    }

    public TypeSource GetSource() => this.source ?? (this.source = new TypeSource());

    /// <summary>
    /// On first call, the factory receives the same cached source that GetSource returns, and its
    /// result is cached for later calls; a null result is not cached, so the factory runs again.
    /// </summary>
    public TypeDefDeclaration GetImplementationType() => implementationTypeDef ?? (this.implementationTypeDef = this.getImplementationType(this.GetSource()));

}
