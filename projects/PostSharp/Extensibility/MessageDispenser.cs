using System;
using System.Globalization;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// <see cref="IMessageDispenser"/> for identifiers made of a prefix and a number (for instance <c>SR0001</c>):
    /// derived classes give the text by number.
    /// </summary>
    public abstract class MessageDispenser : IMessageDispenser
    {
        private readonly string prefix;

        protected MessageDispenser( string prefix )
        {
            this.prefix = prefix ?? throw new ArgumentNullException( nameof(prefix) );
        }

        protected abstract string GetMessage( int number );

        public string GetMessage( string key )
        {
            if ( key == null || key.Length <= this.prefix.Length ||
                 !key.StartsWith( this.prefix, StringComparison.OrdinalIgnoreCase ) )
                return null;

            if ( !int.TryParse( key.Substring( this.prefix.Length ), NumberStyles.None, CultureInfo.InvariantCulture, out int number ) )
                return null;

            return this.GetMessage( number );
        }
    }
}
