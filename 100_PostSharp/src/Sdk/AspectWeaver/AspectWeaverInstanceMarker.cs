/*
 * Acts as a placeholder dependency object that marks one aspect weaver instance at a named
 * position in the aspect ordering, and it weaves nothing itself. It takes its dependency list from
 * the instance's default or type-level dependencies, chosen by the target passed in. CompareTo
 * asks AspectDependencyResolver first. When the resolver reports Any for two commuting markers of
 * different instances, the weaver instance Index decides the order. Markers of the same instance
 * never report conflicts with each other.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver;

internal sealed class AspectWeaverInstanceMarker : 
    IDependencyTransformationInstance,
    IStructuralTransformationInstance,
    IAspectInstanceAwareDependencyObject,
    IPriorityAwareDependencyObject,
    IComparableAspectDependencyObject,
    IAspectDependencyObjectIgnoreConflict,
    IExtendedSemanticsTransformationInstance
{
    private readonly AspectWeaverInstance aspectWeaverInstance;
    private readonly string position;

    public AspectWeaverInstanceMarker( AspectWeaverInstance aspectWeaverInstance, string position, Aspects.Dependencies.AspectDependencyTarget aspectDependencyTarget )
    {
        this.aspectWeaverInstance = aspectWeaverInstance;
        this.position = position;
        // Only the Default target uses the instance's Dependencies; every other target value uses
        // TypeLevelDependencies.
        this.Dependencies = aspectDependencyTarget == Aspects.Dependencies.AspectDependencyTarget.Default
            ? this.aspectWeaverInstance.Dependencies
            : this.aspectWeaverInstance.TypeLevelDependencies;
    }

    /// <summary>
    /// Left empty: the marker only occupies a place in the ordering, so there is nothing to emit.
    /// </summary>
    public void Implement( TransformationContext context )
    {
    }

    public bool HasEffect( string effect ) => false;

    public IList<AspectDependency> Dependencies { get; private set; }

    public string GetDisplayName()
    {
        // Example: position "before", aspect display name "Trace" and Index 3 give "Trace: Marker
        // BEFORE (3)".
        return string.Format(
            CultureInfo.InvariantCulture,
            "{1}: Marker {0} ({2})",
            this.position.ToUpperInvariant(),
            this.aspectWeaverInstance.AspectWeaver.GetAspectDisplayName(),
            this.aspectWeaverInstance.Index );
    }

    public bool IsCommutative => true;

    public bool CompareTo( MetadataDeclaration targetElement, IAspectDependencyObject right, out Aspects.Dependencies.AspectDependencyPosition position )
    {
        if ( !AspectDependencyResolver.Compare( targetElement, this, right, out position ) )
        {
            return false;
        }

        // A definite order from the resolver wins; the tie-break below runs only when the resolver
        // left the position as Any.
        if ( position != Aspects.Dependencies.AspectDependencyPosition.Any )
        {
            return true;
        }

        AspectWeaverInstanceMarker rightMarker = right as AspectWeaverInstanceMarker;
        // Non-marker objects, the same marker, or two markers of the same weaver instance keep
        // Any.
        if ( rightMarker == null || rightMarker == this || rightMarker.aspectWeaverInstance == this.aspectWeaverInstance )
        {
            return true;
        }

        // Higher Index goes After. For example, Index 5 against 2 gives After, and 2 against 5
        // gives Before. Equal indexes give Before.
        if ( AspectDependencyResolver.Commute( this, right ) )
        {
            position = this.aspectWeaverInstance.Index > rightMarker.aspectWeaverInstance.Index
                ? Aspects.Dependencies.AspectDependencyPosition.After
                : Aspects.Dependencies.AspectDependencyPosition.Before;
        }

        return true;
    }

    public AspectWeaver AspectWeaver => this.aspectWeaverInstance.AspectWeaver;

    public AspectWeaverInstance AspectWeaverInstance => this.aspectWeaverInstance;

    public int Priority => this.aspectWeaverInstance.Priority;

    public bool IgnoreConflict( IAspectDependencyObject dependencyObject )
    {
        AspectWeaverInstanceMarker otherMarker = dependencyObject as AspectWeaverInstanceMarker;
        if ( otherMarker == null )
        {
            return false;
        }

        // Two markers of one weaver instance can never conflict with each other, so only that case
        // is ignored.
        return this.AspectWeaverInstance == otherMarker.AspectWeaverInstance;
    }

    public MethodSemantics SupportedSemantics => ExtendedMethodSemantics.All;
}
