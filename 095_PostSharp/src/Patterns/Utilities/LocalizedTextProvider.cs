/*
 * A chain of message providers, where each may answer a message id itself or pass it on to the
 * next provider.
 */
namespace PostSharp.Patterns.Utilities
{
    using System;
    using System.Globalization;

    public abstract class LocalizedTextProvider
    {
        private readonly LocalizedTextProvider next;

        protected LocalizedTextProvider(LocalizedTextProvider next)
        {
            this.next = next;
        }

        /// <summary>
        /// The base implementation forwards to the next provider. The last provider in the chain
        /// throws ArgumentOutOfRangeException naming the id.
        /// </summary>
        public virtual string GetMessage( string messageId )
        {
            if (this.next == null)
            {
                throw new ArgumentOutOfRangeException("messageId",
                                                      $"No message defined for id {messageId}.");
            }

            return this.next.GetMessage(messageId);
        }

        /// <summary>
        /// Returns null for a null format; otherwise formats with the current culture.
        /// </summary>
        public virtual string FormatString( string format, object[] arguments )
        {
            if ( format == null )
                return null;

            return String.Format( CultureInfo.CurrentCulture, format, arguments );
        }

    }
}
