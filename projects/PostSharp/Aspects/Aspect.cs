using System;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Base class of the aspects that are custom attributes: a <see cref="MulticastAttribute"/> that the weaver
    /// turns into advices on the elements it selects.
    /// </summary>
    [Serializable]
    public abstract class Aspect : MulticastAttribute, IAspect, IAspectBuildSemantics
    {
        /// <summary>
        /// Gets or sets the order of this aspect among the aspects applied to the same element (lower runs first).
        /// </summary>
        public int AspectPriority { get; set; }

        /// <summary>
        /// Creates the configuration object of the aspect; derived classes return the configuration type that
        /// matches their kind.
        /// </summary>
        protected virtual AspectConfiguration CreateAspectConfiguration()
        {
            return new AspectConfiguration();
        }

        /// <summary>
        /// Sets the properties of the configuration object from the properties of the aspect.
        /// </summary>
        protected virtual void SetAspectConfiguration( AspectConfiguration aspectConfiguration, object targetElement )
        {
            if ( this.AspectPriority != 0 )
                aspectConfiguration.AspectPriority = this.AspectPriority;
        }

        AspectConfiguration IAspectBuildSemantics.GetAspectConfiguration( object targetElement )
        {
            AspectConfiguration configuration = this.CreateAspectConfiguration();
            this.SetAspectConfiguration( configuration, targetElement );
            return configuration;
        }

        bool IValidableAnnotation.CompileTimeValidate( object target )
        {
            return this.CompileTimeValidateCore( target );
        }

        /// <summary>
        /// Validates the target with the method that the derived class offers for its kind of target.
        /// </summary>
        internal virtual bool CompileTimeValidateCore( object target )
        {
            return true;
        }
    }
}
