using System.Diagnostics;


namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Represents a single token in text buffer.
    /// </summary>
    /// <threadsafety instance="true"/>
    [DebuggerDisplay( "{Text} ({PositionInText}) [{StartColumn}:{Line}]" )]
    public class TextToken
    {
        /// <summary>
        /// Creates a new TextToken instance.
        /// </summary>
        /// <param name="text">Token text.</param>
        /// <param name="line">Line in buffer (not index!)</param>
        /// <param name="offset">Offset from beginning of line (not index!)</param>
        public TextToken(string text, int line, int offset )
        {
            Text = text;
            StartColumn = offset;
            Line = line;
        }

        /// <summary>
        /// Text value of the token.
        /// </summary>
        public string Text
        {
            get; private set;
        }

        /// <summary>
        /// Start offset of the token.
        /// </summary>
        public int StartColumn
        {
            get;
            private set;
        }

        /// <summary>
        /// Line number of the token (not index!).
        /// </summary>
        public int Line
        {
            get; private set;
        }
    }
}
