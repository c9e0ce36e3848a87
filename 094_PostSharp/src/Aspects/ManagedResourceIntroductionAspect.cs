using System;
using PostSharp.Extensibility;
using PostSharp.Aspects.Configuration;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect (an <see cref="IAspect"/>) that introduces a managed resource.
    /// </summary>
    public sealed class ManagedResourceIntroductionAspect : IManagedResourceIntroductionAspect
    {
        #region IManagedResourceIntroductionAspect Members

        /// <summary>
        /// Initializes a new <see cref="ManagedResourceIntroductionAspect"/> instance with an
        /// embedded resource name and content.
        /// </summary>
        /// <param name="name">Name of the managed resource.</param>
        /// <param name="data">Byte array containing the resource content.</param>
        public ManagedResourceIntroductionAspect( string name, byte[] data )
        {
            // An empty name is rejected as well as null, and both raise ArgumentNullException. An
            // empty data array is accepted.
            if ( string.IsNullOrEmpty( name ) )
                throw new ArgumentNullException( "name" );
            if ( data == null )
                throw new ArgumentNullException( "data" );

            this.Name = name;
            // The array reference is stored as given and never copied by this class. Changing its
            // contents after construction changes what GetAspectConfiguration passes on.
            this.Data = data;
        }

        /// <summary>
        /// Gets the name of the managed resource.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the content of the managed resource.
        /// </summary>
        public byte[] Data { get; private set; }

        #endregion

        #region IValidableAnnotation Members

        /// <summary>
        /// Performs no check on the target, so the aspect is valid on any element.
        /// </summary>
        bool IValidableAnnotation.CompileTimeValidate( object target )
        {
            return true;
        }

        #endregion

        #region IAspectBuildSemantics Members

        AspectConfiguration IAspectBuildSemantics.GetAspectConfiguration( object targetElement )
        {
            return new ManagedResourceIntroductionAspectConfiguration( this.Name, this.Data );
        }

        #endregion
    }
}
