#region Usings

using System;
using System.Collections.Generic;
using PostSharp.Patterns.Diagnostics.Backends.Console;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Formatters.Stringified;

#endregion

namespace PostSharp.Patterns.Diagnostics.Formatters
{
    /// <summary>
    /// Registers formatters specific to the framework of message formatting.
    /// </summary>
    public class LoggingFormattersRegistry : FormattersRegistry<LoggingFormattingRole>
    {
        internal LoggingFormattersRegistry()
        {
            this.RegisterFormatter(typeof(IEnumerable<>), typeof(CollectionFormatter<,>));
            this.RegisterFormatter( typeof(Lazy<>), typeof(LazyFormatter<,>) );
        }

        /// <summary>
        /// Gets an <see cref="IFormatter"/> for a given type.
        /// </summary>
        /// <typeparam name="T">Type of which a formatter needs to be obtained.</typeparam>
        /// <returns>An <see cref="IFormatter{T}"/> that can format objects of a given type, or
        /// <b>null</b> if no <see cref="IFormatter"/> has been registered for a given type.</returns>
        public static IFormatter<T> GetFormatter<T>()
        {
            return FormattingServices<LoggingFormattingRole>.GetFormatter<T>();
        }

        /// <summary>
        /// Gets an <see cref="IFormatter"/> for a given type.
        /// </summary>
        /// <param name="objectType">Type of which a formatter needs to be obtained.</param>
        /// <returns>An <see cref="IFormatter"/> that can format objects of a given type, or
        /// <b>null</b> if no <see cref="IFormatter"/> has been registered for a given type.</returns>
        public static IFormatter GetFormatter(Type objectType)
        {
            return FormattingServices<LoggingFormattingRole>.GetFormatter(objectType);
        }
    }
}
