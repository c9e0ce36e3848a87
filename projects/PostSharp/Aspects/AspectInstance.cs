using System;
using PostSharp.Aspects.Configuration;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// An aspect to apply to a target element, given by an <see cref="IAspectProvider"/>: either the aspect object
    /// itself or how to build it (<see cref="ObjectConstruction"/>).
    /// </summary>
    public sealed class AspectInstance : IAspectInstance
    {
        public AspectInstance( object targetElement, IAspect aspect )
            : this( targetElement, aspect, null )
        {
        }

        public AspectInstance( object targetElement, IAspect aspect, AspectConfiguration aspectConfiguration )
        {
            this.TargetElement = targetElement ?? throw new ArgumentNullException( nameof(targetElement) );
            this.Aspect = aspect ?? throw new ArgumentNullException( nameof(aspect) );
            this.AspectType = aspect.GetType();
            this.AspectConfiguration = aspectConfiguration;
        }

        public AspectInstance( object targetElement, ObjectConstruction aspectConstruction )
            : this( targetElement, aspectConstruction, null )
        {
        }

        public AspectInstance( object targetElement, ObjectConstruction aspectConstruction, AspectConfiguration aspectConfiguration )
        {
            this.TargetElement = targetElement ?? throw new ArgumentNullException( nameof(targetElement) );
            this.AspectConstruction = aspectConstruction ?? throw new ArgumentNullException( nameof(aspectConstruction) );
            this.AspectType = aspectConstruction.Type;
            this.AspectConfiguration = aspectConfiguration;
        }

        /// <summary>
        /// Gets the element (type, method, location...) to which the aspect is applied.
        /// </summary>
        public object TargetElement { get; }

        /// <summary>
        /// Gets the aspect object, or <c>null</c> when it is given by <see cref="AspectConstruction"/>.
        /// </summary>
        public IAspect Aspect { get; }

        public ObjectConstruction AspectConstruction { get; }

        public AspectConfiguration AspectConfiguration { get; }

        public Type AspectType { get; }

        /// <summary>
        /// Gets the name of the aspect type (from the construction when the type is not loaded).
        /// </summary>
        public string AspectTypeName => this.AspectType?.FullName ?? this.AspectConstruction?.TypeName;

        /// <summary>
        /// Gets or sets whether tools show the aspect as applied on its own rather than as provided by another aspect.
        /// </summary>
        public bool RepresentAsStandalone { get; set; }

        public override string ToString() => ( this.AspectType?.FullName ?? this.AspectConstruction?.TypeName ) + " on " + this.TargetElement;
    }
}
