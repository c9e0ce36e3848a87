using System;

namespace PostSharp.Laos
{

    /// <summary>
    /// Custom attribute that configures an aspect. The attributes that represent configurations 
    /// derives from this class. Each class derived from the <see cref="LaosAspectConfigurationAttribute"/>
    /// directly or indirectly is supposed to be interpreted by a corresponding implementation
    /// of the <see cref="ILaosAspectConfiguration"/> interface.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class )]
    [Obsolete( "Replaced by PostSharp.Aspects.AspectConfigurationAttribute.", true )]
    public abstract class LaosAspectConfigurationAttribute : Attribute, ILaosAspectConfiguration
    {
        /// <summary>
        /// Both accessors throw, so giving this property as a named argument on a derived attribute
        /// fails when reflection builds the attribute, not when the code compiles.
        /// </summary>
        public bool RequiresReflectionWrapper
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// The explicit nullable view used through the interface throws too, so neither path ever
        /// yields a value.
        /// </summary>
        bool? ILaosAspectConfiguration.RequiresReflectionWrapper
        {
            get
            {
                throw new NotSupportedException();
            }
        }
    }
}
