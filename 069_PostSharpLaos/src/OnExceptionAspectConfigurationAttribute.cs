using System;

namespace PostSharp.Laos
{
    /// <summary>
    /// Use this configuration attribute in order to apply options to an
    /// annotated <see cref="OnExceptionAspect"/>.
    /// </summary>
    [Obsolete( "Replaced by PostSharp.Aspects.OnExceptionAspectConfigurationAttribute.", true )]
    public sealed class OnExceptionAspectConfigurationAttribute : ExceptionHandlerOptionsAttribute, IOnExceptionAspectConfiguration
    {
        /// <summary>
        /// Gets or sets flags specifying how the annotated <see cref="OnExceptionAspect"/> should
        /// be used. 
        /// </summary>
        public OnExceptionAspectOptions Options
        {
            // Throws InvalidOperationException, while the sibling configuration attributes throw
            // NotSupportedException. Callers filtering on one type will not catch the other.
            get { throw new InvalidOperationException(); }
            set { throw new InvalidOperationException(); }
        }

        /// <summary>
        /// A nullable result, yet the method never returns null. It throws
        /// InvalidOperationException as well.
        /// </summary>
        OnExceptionAspectOptions? IOnExceptionAspectConfiguration.GetOptions()
        {
            throw new InvalidOperationException();
        }
    }
}
