using System;
using PostSharp.Aspects.Configuration;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect that adds a custom attribute to its target element (given by an <see cref="IAspectProvider"/>): the
    /// attribute that an <see cref="ObjectConstruction"/> describes.
    /// </summary>
    public sealed class CustomAttributeIntroductionAspect : ICustomAttributeIntroductionAspect, IAspectBuildSemantics
    {
        private readonly ObjectConstruction customAttribute;

        public CustomAttributeIntroductionAspect( ObjectConstruction customAttribute )
        {
            this.customAttribute = customAttribute ?? throw new ArgumentNullException( nameof(customAttribute) );
        }

        /// <summary>
        /// Gets the custom attribute that the aspect adds.
        /// </summary>
        public ObjectConstruction CustomAttribute => this.customAttribute;

        AspectConfiguration IAspectBuildSemantics.GetAspectConfiguration( object targetElement )
            => new CustomAttributeIntroductionAspectConfiguration { ObjectConstruction = this.customAttribute };

        bool PostSharp.Extensibility.IValidableAnnotation.CompileTimeValidate( object target ) => true;
    }
}
