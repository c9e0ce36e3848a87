using System;
using System.Threading;
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Diagnostics.RecordBuilders;

namespace PostSharp.Patterns.Diagnostics.Backends
{
    /// <summary>
    /// Abstract text-based logging backend.
    /// </summary>
    public abstract class TextLoggingBackend : LoggingBackend
    {
        private UnsafeStringBuilderPool? actionStringBuilderPool;

        protected abstract TextLoggingBackendOptions GetTextBackendOptions();

        /// <summary>
        /// Gets a <see cref="UnsafeStringBuilderPool"/> containing objects configured to the <see cref="TextLoggingBackendOptions.ActionMaxLength"/> setting.
        /// </summary>
        [Obsolete( "Create new instances of UnsafeStringBuilder because they are not returned to the pool anyway." )]
        [ExplicitCrossPackageInternal]
        internal UnsafeStringBuilderPool ActionStringBuilderPool
        {
            get { return LazyInitializer.EnsureInitialized( ref this.actionStringBuilderPool, () => new UnsafeStringBuilderPool( this.Options.ActionMaxLength, false, 32 ) ); }
        }

        /// <summary>
        /// Gets the backend options.
        /// </summary>
        public TextLoggingBackendOptions Options => this.GetTextBackendOptions();

        /// <summary>
        /// Gets the <see cref="LoggingBackendOptions" /> associated with the current backend.
        /// </summary>
        protected sealed override LoggingBackendOptions GetBackendOptions()
        {
            return this.GetTextBackendOptions();
        }

        /// <summary>
        /// Disposes the current backend and its pool of string builders.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );

            this.actionStringBuilderPool?.Dispose();
        }
    }
}
