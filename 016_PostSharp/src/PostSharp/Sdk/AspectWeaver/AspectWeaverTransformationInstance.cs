using System;
using System.Collections.Generic;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.WeavingSymbols;


namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Instance of the <see cref="AspectWeaverTransformation"/> class for a specific
    /// <see cref="AspectWeaverInstance"/> instance.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This class is used by all operations of the <see cref="AspectWeaver"/> infrastructure. Therefore,
    /// if you add a transformation to the <see cref="AspectWeaver"/> infrastructure, you must
    /// code a variant of this class.
    /// </para>
    /// </remarks>
    /// <seealso cref="AspectWeaverTransformation"/>
    public abstract class AspectWeaverTransformationInstance : IDependencyTransformationInstance, ITransformationInstance, IAspectDependencyMarker, IPriorityAwareDependencyObject, IAspectDependencyObject
    {
        private ICollection<AspectDependency> dependencies;
        private List<AspectDependency> newDependencies;
        private SymJoinPointAttributes symJoinPointAttributes;
        private AspectWeaverInstance aspectWeaverInstance;
        private AspectWeaverTransformation transformation;

        #region Construction

        protected AspectWeaverTransformationInstance( AspectWeaverTransformation parent, AspectWeaverInstance aspectWeaverInstance ) : this( parent, aspectWeaverInstance, default(SymJoinPointAttributes) ) { }

        protected AspectWeaverTransformationInstance( AspectWeaverTransformation parent,
                                                      AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
        {
            this.Transformation = parent;
            this.AspectWeaverInstance = aspectWeaverInstance;
            this.symJoinPointAttributes = symJoinPointAttributes;

        }

        public AspectWeaver AspectWeaver
        {
            get { return this.AspectWeaverInstance.AspectWeaver; }
        }

        #endregion

        /// <summary>
        /// Gets the <see cref="AspectWeaverInstance"/> object for which the current
        /// <see cref="AspectWeaverTransformationInstance"/> is defined.
        /// </summary>
        public AspectWeaverInstance AspectWeaverInstance
        {
            get { return this.aspectWeaverInstance; }
            private set { this.aspectWeaverInstance = value; }
        }

        /// <summary>
        /// Gets the value of SymJoinPoint for the current instance.
        /// </summary>
        protected SymJoinPointAttributes SymJoinPointAttributes
        {
            get { return this.symJoinPointAttributes; }
        }

        /// <summary>
        /// Determines whether the task implements a specified effect.
        /// </summary>
        /// <param name="effect">The effect.</param>
        /// <returns><b>true</b> if the task implements <paramref name="effect"/>;
        /// otherwise, <b>false</b>.</returns>
        public virtual bool HasEffect(string effect)
        {
            return this.Transformation.Effects.Contains(effect);
        }

        internal bool HasDependencies()
        {
            return this.dependencies != null;
        }


        internal void SetDependencies( ICollection<AspectDependency> dependencies)
        {
            if (newDependencies != null)
            {
                newDependencies.AddRange(dependencies);
                this.dependencies = newDependencies;
            }
            else
            {
                this.dependencies = dependencies;
            }
        }

        IEnumerable<AspectDependency> IAspectDependencyObject.Dependencies
        {
            get { return this.dependencies; }
        }

        protected void AddDependency( AspectDependency dependency )
        {
            if (this.newDependencies == null)
                this.newDependencies = new List<AspectDependency>();

            this.newDependencies.Add(dependency);
        }

        /// <summary>
        /// Gets the description of this transformation.
        /// </summary>
        /// <returns> Description of this transformation.</returns>
        public virtual string GetDisplayName(MethodSemantics semantic)
        {
            return this.Transformation.GetDisplayName(semantic);
        }

        #region IAspectDependencyObject Members

        string IAspectDependencyObject.GetDisplayName()
        {
            return AspectWeaver.AspectType.Name + ": " + this.GetDisplayName(MethodSemantics.None);
        }

        #endregion

        public virtual bool IsCommutative
        {
            get { return this.Transformation.IsCommutative; }
        }


        /// <summary>
        /// Gets the <see cref="AspectWeaverTransformation"/> from which the current
        /// <see cref="AspectWeaverTransformationInstance"/> has been created.
        /// </summary>
        public AspectWeaverTransformation Transformation
        {
            get { return this.transformation; }
            private set { this.transformation = value; }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("{0} from {1} ({2}): {3}", base.ToString(),
                                 this.AspectWeaverInstance.AspectWeaver.AspectType,
                                 this.AspectWeaverInstance.AspectType.QualifiedName,
                                 this.Transformation.GetDisplayName(MethodSemantics.None));
        }

        #region AddPoint

        protected void AddSymJoinPoint(MetadataDeclaration targetElement, MethodSemantics semantic, int ordinal)
        {
            this.AddSymJoinPoint(targetElement, semantic, ordinal, default(SymJoinPointAttributes));
        }

        protected void AddSymJoinPoint( TransformationContext context )
        {
            AddSymJoinPoint(context, (string) null);
        }

        protected void AddSymJoinPoint(TransformationContext context, string description)
        {
            if (!context.MustAddSymJoinPoint)
                return;

            this.AddSymJoinPoint(context.OriginalTargetElement, context.MethodSemantic, context.Ordinal, new SymJoinPointAttributes(){Description = description});
        }


        protected void AddSymJoinPoint(TransformationContext context, SymJoinPointAttributes symJoinPointAttributesOverride)
        {
            if (!context.MustAddSymJoinPoint)
                return;

            this.AddSymJoinPoint(context.OriginalTargetElement, context.MethodSemantic, context.Ordinal, symJoinPointAttributesOverride);
        }

        protected void AddSymJoinPoint(MetadataDeclaration targetElement, MethodSemantics semantic, int ordinal, SymJoinPointAttributes symJoinPointAttributesOverride)
        {
            SymAspectInstance instance = this.AspectWeaverInstance.SymAspectInstance;

            //only when generating join points
            if (instance != null)
            {
                var branch = instance.JoinPoints;
                var sjp = new SymJoinPoint(targetElement, semantic, AspectWeaverInstance.AspectWeaver.AspectType, ordinal);
                sjp.Description = symJoinPointAttributesOverride.Description ??
                                  (this.symJoinPointAttributes.Description ?? GetDisplayName(semantic));

                sjp.LinesOfCodeAvoided = symJoinPointAttributesOverride.LinesOfCodeAvoided 
                    ?? this.symJoinPointAttributes.LinesOfCodeAvoided;
                branch.Add(sjp);
            }
        }

        #endregion

        #region IPriorityAwareDependencyObject Members

        int IPriorityAwareDependencyObject.Priority
        {
            get { return this.AspectWeaverInstance.Priority; }
        }

        #endregion
    }
}
