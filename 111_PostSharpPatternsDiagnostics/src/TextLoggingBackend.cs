using System.Threading;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// An abstract base class for logging backend <strong>LoggingBackend</strong> providing shared capabilities for all logging backends
    /// handling and serializing plain text logging records.
    /// </summary>
    public abstract class TextLoggingBackend : LoggingBackend
    {
        private UnsafeStringBuilderPool actionStringBuilderPool;

        internal UnsafeStringBuilderPool ActionStringBuilderPool
        {
            get
            {
                return LazyInitializer.EnsureInitialized(ref this.actionStringBuilderPool, () => new UnsafeStringBuilderPool(this.FormattingOptions.ContextMaxLength, false, 32));
            }
        }

        /// <summary>
        /// Gets the current options used by this backend when formatting texts.
        /// </summary>
        /// <returns>Current options used by this backend when formatting texts.</returns>
        public TextFormattingOptions FormattingOptions => this.GetTextFormattingOptions();

        protected sealed override FormattingOptions GetFormattingOptions()
        {
            return this.GetTextFormattingOptions();
        }

        /// <summary>
        /// Get the formatting options used by this backend.
        /// </summary>
        /// <returns>Formatting options used by this backend.</returns>
        protected abstract TextFormattingOptions GetTextFormattingOptions();

        public override void Dispose()
        {
            base.Dispose();

            actionStringBuilderPool?.Dispose();
        }
    }
}
