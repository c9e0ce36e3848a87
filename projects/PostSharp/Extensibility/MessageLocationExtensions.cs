namespace PostSharp.Extensibility
{
    /// <summary>
    /// Writes messages located at a code element (a declaration, an annotation, a weaving symbol, …).
    /// </summary>
    public static class MessageLocationExtensions
    {
        /// <summary>
        /// Writes a message of <paramref name="messageSource"/> located at <paramref name="codeElement"/>.
        /// </summary>
        public static void Write( this MessageSource messageSource, object codeElement, SeverityType severity, string messageId,
                                  params object[] arguments )
        {
            messageSource.Write( MessageLocation.Of( codeElement ), severity, messageId, null, arguments );
        }
    }
}
