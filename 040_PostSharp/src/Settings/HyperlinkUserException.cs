/*
 * Exception that carries a link alongside its message; only derived types can create it, through
 * the protected constructor.
 */
using PostSharp.Sdk;

namespace PostSharp.Settings
{
    public class HyperlinkUserException : UserException
    {
        public string Hyperlink { get; }

        protected HyperlinkUserException( string message, string link )
          : base( message )
        {
            this.Hyperlink = link;
        }
    }
}
