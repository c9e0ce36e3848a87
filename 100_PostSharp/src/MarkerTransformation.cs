using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;

#pragma warning disable CS0618 // Type or member is obsolete

class MarkerTransformation : IDependencyTransformationInstance, ITransformationInstance, IAspectDependencyObject,
                             IStructuralTransformationInstance, IAspectDependencyMarker, IPriorityAwareDependencyObject,
                             IComparableAspectDependencyObject, IWeaverInstanceProvider, IExtendedSemanticsTransformationInstance
{
    private readonly AspectWeaverInstance lateWeaver;
    private readonly string position;
    private IList<AspectDependency> dependencies;

    public MarkerTransformation(AspectWeaverInstance aspectWeaverInstance, string position,
                                AspectDependencyTarget aspectDependencyTarget)
    {
        this.lateWeaver = aspectWeaverInstance;
        this.position = position;
        this.Dependencies = (aspectDependencyTarget == AspectDependencyTarget.Default)
                                ? this.lateWeaver.Dependencies
                                : this.lateWeaver.TypeLevelDependencies;
    }

    public void Implement( TransformationContext context )
    {
        // Nothing to do per se.
    }

    public bool HasEffect( string textualEffect )
    {
        return false;
    }

    public IList<AspectDependency> Dependencies
    {
        get { return this.dependencies; }
        private set { this.dependencies = value; }
    }

    public string GetDisplayName()
    {
        return string.Format( CultureInfo.InvariantCulture, "{1}: Marker {0} ({2})", this.position.ToUpperInvariant(),
                              this.lateWeaver.AspectWeaver.GetAspectDisplayName(), this.lateWeaver.Index );
    }

    /// <summary>
    /// Gets a value indicating whether the transformation instances of this group are commutative (i.e. they don't have ordering requirement).
    /// </summary>
    /// <value>Always <c>true</c> in the <see cref="MarkerTransformation"/> class.</value>
    public bool IsCommutative => true;

    /// <summary>
    /// Determines if the current object should be sorted <i>before</i> or <i>after</i>. Normally,
    /// this method compares the current object to the <paramref name="otherObject"/> parameter <i>only</i> in
    /// terms of the dependencies from the current object <i>to</i> <paramref name="otherObject"/>. An object
    /// declaration (for instance an instance of the <see cref="ITransformationInstance"/> interface) usually
    /// has dependencies to other declarations, but it can also have reverse dependencies, i.e. 
    /// dependencies of the opposite direction. This reverse dependency function should
    /// ensure that the current object is sorted <i>after</i>, for instance when the current object is an advice
    /// that shoud be executed after the <paramref name="otherObject"/> advice, in a reverse chronological
    /// order. In that case, the reverse dependencies should be implemented by this method.
    /// </summary>
    /// <param name="containingDeclaration">The declaration that contains the scope of the relationship.
    /// This declaration plus its children and grand-children form the scope of the relationship.</param>
    /// <param name="otherObject">An object that will be compared to the current objet.</param>
    /// <param name="position">The desired relationship of the current object relatively to <paramref name="otherObject"/>.</param>
    /// <returns><b>false</b> if the
    /// current object has no relationship with the other object.</returns>
    public bool CompareTo( MetadataDeclaration containingDeclaration, IAspectDependencyObject otherObject, out AspectDependencyPosition position )
    {
        if (!AspectDependencyResolver.Compare( containingDeclaration, this, otherObject, out position ))
        {
            return false;
        }

        if (position != default(AspectDependencyPosition))
        {
            return true;
        }

        var other = otherObject as MarkerTransformation;
        if (other == null || other == this || other.lateWeaver == this.lateWeaver)
        {
            return true;
        }

        // We have to resolve a conflict between us and the other object.

        if (AspectDependencyResolver.Commute( this, otherObject ))
        {
            // If we can commute (i.e. dependency orientation does not matter)

            // Order by order of file reading.
            position = (this.lateWeaver.Index > other.lateWeaver.Index) ? AspectDependencyPosition.After : AspectDependencyPosition.Before;
        }

        return true;
    }

    /// <summary>
    /// Gets the aspect weaver associated with the current transformation.
    /// </summary>
    /// <returns>The <see cref="AspectWeaver"/>.</returns>
    public AspectWeaver GetAspectWeaver()
    {
        return this.lateWeaver.AspectWeaver;
    }

    public AspectWeaverInstance GetAspectWeaverInstance()
    {
        return this.lateWeaver;
    }

    AspectWeaverInstance IComparableAspectDependencyObject.AspectWeaverInstance
    {
        get { return this.lateWeaver; }
    }

    /// <summary>
    /// Gets a priority. Priorities are used to sort aspects when they do not
    /// have a specific relationship.
    /// </summary>
    /// <value>An integer.</value>
    public int Priority
    {
        get { return this.lateWeaver.Priority; }
    }

    public bool HasSameWeaverInstance( IAspectDependencyObject other )
    {
        var markerTransformation = other as MarkerTransformation;
        if (markerTransformation == null)
            return false;

        return this.GetAspectWeaverInstance() == markerTransformation.GetAspectWeaverInstance();
    }

    AspectWeaverInstance IExtendedSemanticsTransformationInstance.AspectWeaverInstance => this.lateWeaver;

    public MethodSemantics SupportedSemantics => MethodSemantics.Standard | MethodSemantics.InstanceConstructor |
                                                 MethodSemantics.StaticConstructor | MethodSemantics.PropertyGetter |
                                                 MethodSemantics.PropertySetter | MethodSemantics.Accessor |
                                                 MethodSemantics.Adder | MethodSemantics.Remover;
}
