namespace PostSharp.Extensibility
{
    /// <summary>
    /// <see cref="IMessageDispenser"/> for one family of messages, whose identifiers are a prefix followed by a number
    /// (<c>LA0073</c>): the derived class gives the format string of each number.
    /// </summary>
    public abstract class MessageDispenser : IMessageDispenser
    {
        private readonly string prefix;

        protected MessageDispenser( string prefix )
        {
            this.prefix = prefix;
        }

        /// <summary>
        /// Gets the format string of a message number, or <c>null</c> when the number has none.
        /// </summary>
        protected abstract string GetMessage( int number );

        public string GetMessage( string key )
        {
            // Keys of other families return null, so that another dispenser can answer them.
            if ( key == null || !key.StartsWith( this.prefix ) )
                return null;

            key = key.TrimEnd( '?' );

            int number;
            if ( !int.TryParse( key.Substring( this.prefix.Length ), out number ) )
                return null;

            return this.GetMessage( number );
        }
    }
}
