using System;

namespace PostSharp.Laos
{
    /// <summary>
    /// Use this configuration attribute in order to apply options to an
    /// annotated <see cref="OnFieldAccessAspect"/>.
    /// </summary>
    [Obsolete( "Replaced by PostSharp.Aspects.FieldInterceptionAspectConfigurationAttribute.", true )]
    public sealed class OnFieldAccessAspectConfigurationAttribute : InstanceBoundAspectConfigurationAttribute, IOnFieldAccessAspectConfiguration
    {
        /// <summary>
        /// Gets or sets flags specifying how the annotated <see cref="OnFieldAccessAspect"/> should
        /// be used. 
        /// </summary>
        public OnFieldAccessAspectOptions Options
        {
            // Both accessors throw. Giving Options as a named argument fails when reflection
            // builds the attribute.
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
        /// A nullable result, yet the method throws rather than returning null for "not
        /// configured".
        /// </summary>
        OnFieldAccessAspectOptions? IOnFieldAccessAspectConfiguration.GetOptions()
        {
            throw new NotSupportedException();
        }
    }
}
