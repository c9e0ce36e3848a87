using System;
using PostSharp.Aspects.Configuration;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// An aspect applied to an element programmatically (returned by <see cref="IAspectProvider.ProvideAspects"/>):
    /// either an aspect instance, or the construction of one, with an optional configuration.
    /// </summary>
    public sealed class AspectInstance : IAspectInstance
    {
        public AspectInstance( object targetElement, IAspect aspect )
            : this( targetElement, aspect, null )
        {
        }

        public AspectInstance( object targetElement, IAspect aspect, AspectConfiguration aspectConfiguration )
        {
            if ( targetElement == null )
                throw new ArgumentNullException( "targetElement" );
            if ( aspect == null )
                throw new ArgumentNullException( "aspect" );

            this.TargetElement = targetElement;
            this.Aspect = aspect;
            this.AspectType = aspect.GetType();
            this.AspectTypeName = this.AspectType.FullName;
            this.AspectConfiguration = aspectConfiguration;
        }

        public AspectInstance( object targetElement, ObjectConstruction aspectConstruction )
            : this( targetElement, aspectConstruction, null )
        {
        }

        public AspectInstance( object targetElement, ObjectConstruction aspectConstruction, AspectConfiguration aspectConfiguration )
        {
            if ( targetElement == null )
                throw new ArgumentNullException( "targetElement" );
            if ( aspectConstruction == null )
                throw new ArgumentNullException( "aspectConstruction" );

            this.TargetElement = targetElement;
            this.AspectConstruction = aspectConstruction;
            this.AspectTypeName = aspectConstruction.TypeName;
            this.AspectType = aspectConstruction.Type;
            this.AspectConfiguration = aspectConfiguration;
        }

        /// <summary>
        /// Gets the element (type, method, field, property, event, parameter, assembly) to which the aspect is applied.
        /// </summary>
        public object TargetElement { get; private set; }

        /// <summary>
        /// Gets the aspect, or <c>null</c> when the aspect is given by its construction.
        /// </summary>
        public IAspect Aspect { get; private set; }

        public ObjectConstruction AspectConstruction { get; private set; }

        public AspectConfiguration AspectConfiguration { get; private set; }

        public Type AspectType { get; private set; }

        public string AspectTypeName { get; private set; }

        /// <summary>
        /// Gets or sets whether the weaver shows this aspect as an aspect of its own rather than as a child of the
        /// aspect that provided it.
        /// </summary>
        public bool RepresentAsStandalone { get; set; }
    }

    /// <summary>
    /// Kinds of methods (state machines, methods returning awaitables or enumerables) to which an advice applies
    /// semantically, that is to the logical method rather than to the method that creates the state machine.
    /// </summary>
    [Flags]
    public enum SemanticallyAdvisedMethodKinds
    {
        None = 0,
        Async = 1,
        Iterator = 2,
        ReturnsAwaitable = 4,
        ReturnsEnumerable = 8,
        AsyncIterator = 16,
        NonAsync = 32,
        Argument = 64,
        Default = Async | Iterator | ReturnsAwaitable | AsyncIterator
    }

    /// <summary>
    /// Number of lines of code that an aspect or advice saves at each target (a metric the weaver reports).
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = false, Inherited = true )]
    public sealed class LinesOfCodeAvoidedAttribute : Attribute
    {
        public LinesOfCodeAvoidedAttribute( int linesOfCodeAvoided )
        {
            this.LinesOfCodeAvoided = linesOfCodeAvoided;
        }

        public int LinesOfCodeAvoided { get; private set; }
    }

    /// <summary>
    /// Aspect that validates the values assigned to a location (field, property or parameter).
    /// </summary>
    public interface ILocationValidationAspect : IAspect
    {
    }
}
