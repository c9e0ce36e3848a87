using System;

namespace PostSharp.Laos
{
    /// <summary>
    /// Base, serializable custom attribute class for all custom attributes
    /// that can be weaved at compile time.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Customizes the weaving process. This attribute can be used to customize 
    /// how a <see cref="ILaosWeavableAspect"/> is weaved with the 
    /// annotated program element. 
    /// </para>
    /// <para>
    /// You must overload the
    /// <see cref="LaosWeavableAspectConfigurationAttribute"/> class
    /// if you want to customize the <see cref="LaosWeavableAspectConfigurationAttribute"/> class.
    /// You'll want to this when you develop a new aspect and 
    /// don't want to force users to use all-or-nothing and
    /// want to make available various flexibility option
    /// depending on the aspect requirements.
    /// </para>
    /// </remarks>
    [AttributeUsage( AttributeTargets.Class )]
    [Obsolete( "Replaced by PostSharp.Aspects.AspectConfigurationAttribute.", true )]
    public abstract class LaosWeavableAspectConfigurationAttribute : LaosAspectConfigurationAttribute, ILaosWeavableAspectConfiguration
    {
        /// <summary>
        /// Both accessors throw. A priority given as a named argument on the configuration
        /// attribute fails when reflection instantiates it.
        /// </summary>
        public int AspectPriority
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
        /// Unlike the get-only virtual member on LaosWeavableAspect, this one has a setter. Both
        /// accessors throw, so it cannot be set or read.
        /// </summary>
        public Type SerializerType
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
        /// Explicit nullable view reached through the interface. It throws as well, so no
        /// configured priority is ever reported.
        /// </summary>
        int? ILaosWeavableAspectConfiguration.AspectPriority
        {
            get
            {
                throw new NotSupportedException();
            }
        }
    }
}
