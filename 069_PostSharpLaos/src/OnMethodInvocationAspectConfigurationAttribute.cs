using System;

namespace PostSharp.Laos
{
    /// <summary>
    /// Specifies options for the <see cref="OnMethodInvocationAspect"/> interception aspect.
    /// </summary>
    [Obsolete( "Replaced by PostSharp.Aspects.MethodInterceptionAspectConfigurationAttribute.", true )]
    public sealed class OnMethodInvocationAspectConfigurationAttribute : InstanceBoundAspectConfigurationAttribute, IOnMethodInvocationAspectConfiguration
    {
        /// <summary>
        /// Gets or sets the <see cref="OnMethodInvocationAspectOptions"/> attribute.
        /// </summary>
        public OnMethodInvocationAspectOptions Options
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
        /// Unlike the sibling configurations, the return type is not nullable. It throws in every
        /// case.
        /// </summary>
        OnMethodInvocationAspectOptions IOnMethodInvocationAspectConfiguration.GetOptions()
        {
            throw new NotSupportedException();
        }
    }
}
