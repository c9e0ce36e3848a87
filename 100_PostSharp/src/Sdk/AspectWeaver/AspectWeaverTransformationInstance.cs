/*
 * Represents one application of a transformation by one aspect weaver instance, exposed to
 * dependency ordering through its dependency, display-name, commutativity and priority members.
 * Effects and commutativity come from the parent transformation, and priority comes from the
 * weaver instance. Dependencies are assembled in two steps: subclasses may call AddDependency, and
 * SetDependencies then supplies the main list, which is merged with anything already added. The
 * AddSymJoinPoint overloads record join points on the weaver instance's symbol aspect instance,
 * filling unset attributes from the values given at construction.
 */
using System;
using System.Collections.Generic;
using PostSharp.Sdk.AspectInfrastructure;
using System.Globalization;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;
using PostSharp.Sdk.WeavingSymbols.Collections;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AspectWeaverTransformationInstance : IDependencyTransformationInstance, IAspectInstanceAwareDependencyObject,
                                                               IPriorityAwareDependencyObject
    {
        /// <summary>
        /// Null until SetDependencies runs, which is what HasDependencies reports.
        /// </summary>
        private IList<AspectDependency> dependencies;
        /// <summary>
        /// Created by the first AddDependency call; its entries end up ahead of the list passed to
        /// SetDependencies.
        /// </summary>
        private List<AspectDependency> additionalDependencies;
        /// <summary>
        /// Fallback values used by AddSymJoinPoint when the per-call attributes leave Description
        /// or LinesOfCodeAvoided unset.
        /// </summary>
        private readonly SymJoinPointAttributes symJoinPointAttributes;


        protected AspectWeaverTransformationInstance( AspectWeaverTransformation parent, AspectWeaverInstance aspectWeaverInstance )
            : this( parent, aspectWeaverInstance, default( SymJoinPointAttributes ) )
        {
        }

        protected AspectWeaverTransformationInstance( AspectWeaverTransformation parent, AspectWeaverInstance aspectWeaverInstance,
                                                      SymJoinPointAttributes symJoinPointAttributes )
        {
            this.Transformation = parent;
            this.AspectWeaverInstance = aspectWeaverInstance;
            this.symJoinPointAttributes = symJoinPointAttributes;
        }

        public AspectWeaver AspectWeaver
        {
            get { return this.AspectWeaverInstance.AspectWeaver; }
        }


        public AspectWeaverInstance AspectWeaverInstance
        {
            get;
            private set;
        }

        protected SymJoinPointAttributes SymJoinPointAttributes
        {
            get { return this.symJoinPointAttributes; }
        }

        public virtual bool HasEffect( string effect )
        {
            return this.Transformation.Effects.Contains( effect );
        }


        internal bool HasDependencies
        {
            get { return this.dependencies != null; }
        }

        internal void SetDependencies( IList<AspectDependency> dependencies )
        {
            // When extras exist, the given list is appended to them and the combined list is used,
            // so extras come first. Otherwise the given list is used as is, and a later
            // AddDependency call starts a separate list that Dependencies does not return. A null
            // argument with extras present makes AddRange throw ArgumentNullException.
            if ( this.additionalDependencies != null )
            {
                this.additionalDependencies.AddRange( dependencies );
                this.dependencies = this.additionalDependencies;
            }
            else
            {
                this.dependencies = dependencies;
            }
        }

        IList<AspectDependency> IAspectDependencyObject.Dependencies
        {
            get { return this.dependencies; }
        }

        protected void AddDependency( AspectDependency dependency )
        {
            if ( this.additionalDependencies == null )
            {
                this.additionalDependencies = new List<AspectDependency>();
            }

            this.additionalDependencies.Add( dependency );
        }


        public virtual string GetDisplayName( MethodSemantics semantic )
        {
            return this.Transformation.GetDisplayName( semantic );
        }

        string IAspectDependencyObject.GetDisplayName()
        {
            // Prefixes the aspect type's name: an aspect type named LogAttribute with display name
            // Wrap gives "LogAttribute: Wrap".
            return this.AspectWeaver.AspectType.Name + ": " + this.GetDisplayName( MethodSemantics.None );
        }


        public virtual bool IsCommutative
        {
            get { return this.Transformation.IsCommutative; }
        }

        public AspectWeaverTransformation Transformation
        {
            get;
            private set;
        }

        public override string ToString()
        {
            // Formats the base type name, the aspect type, the weaver instance's index and the
            // transformation's display name using the invariant culture.
            return string.Format( CultureInfo.InvariantCulture, "{0} from {1} ({2}): {3}", base.ToString(),
                                  this.AspectWeaverInstance.AspectWeaver.AspectType, this.AspectWeaverInstance.Index,
                                  this.Transformation.GetDisplayName( MethodSemantics.None ) );
        }

        protected void AddSymJoinPoint( MetadataDeclaration targetElement, MethodSemantics semantic, int ordinal )
        {
            // The ordinal is dropped on the way through the obsolete overload, which ignores it.
            this.AddSymJoinPoint( targetElement, semantic, ordinal, default( SymJoinPointAttributes ) );
        }

        protected void AddSymJoinPoint( TransformationContext context )
        {
            this.AddSymJoinPoint( context, null );
        }

        protected void AddSymJoinPoint( TransformationContext context, string description )
        {
            if ( !context.MustAddSymJoinPoint )
            {
                return;
            }

            // Only the description is set here; LinesOfCodeAvoided stays unset in the new
            // attributes, so it falls back to the constructor value.
            this.AddSymJoinPoint( context.OriginalTargetElement, context.MethodSemantic, new SymJoinPointAttributes { Description = description } );
        }

        protected void AddSymJoinPoint( TransformationContext context, SymJoinPointAttributes symJoinPointAttributesOverride )
        {
            if ( !context.MustAddSymJoinPoint )
            {
                return;
            }

            this.AddSymJoinPoint( context.OriginalTargetElement, context.MethodSemantic, symJoinPointAttributesOverride );
        }

        [Obsolete( "Use the overload without 'ordinal'." )]
        protected void AddSymJoinPoint( MetadataDeclaration targetElement, MethodSemantics semantic, int ordinal, SymJoinPointAttributes symJoinPointAttributesOverride )
        {
            this.AddSymJoinPoint( targetElement, semantic, symJoinPointAttributesOverride );
        }

        protected void AddSymJoinPoint( MetadataDeclaration targetElement, MethodSemantics semantic, SymJoinPointAttributes symJoinPointAttributesOverride )
        {
            SymAspectInstance aspectInstance = this.AspectWeaverInstance.SymAspectInstance;

            // When the weaver instance has no symbol aspect instance, nothing is recorded.
            if ( aspectInstance != null )
            {
                SymJoinPointCollection symApplication = aspectInstance.JoinPoints;
                // Each attribute falls back in order: first the per-call value, then the
                // constructor value, and for Description finally the display name for the
                // semantic. LinesOfCodeAvoided can stay null.
                SymJoinPoint symJoinPoint = new SymJoinPoint( targetElement, semantic,
                                                              this.AspectWeaverInstance.AspectWeaver.AspectType )
                                                {
                                                    Description = symJoinPointAttributesOverride.Description
                                                                  ?? this.symJoinPointAttributes.Description
                                                                  ?? this.GetDisplayName( semantic ),
                                                    LinesOfCodeAvoided = symJoinPointAttributesOverride.LinesOfCodeAvoided
                                                                         ?? this.symJoinPointAttributes.LinesOfCodeAvoided
                                                };


                symApplication.Add( symJoinPoint );
            }
        }


        int IPriorityAwareDependencyObject.Priority
        {
            get { return this.AspectWeaverInstance.Priority; }
        }
    }
}
