/*
 * Splits a C# declaration header into text tokens that carry line and column positions, then picks
 * out the token that names a method, property or operator. Tokenize walks the text from one
 * delimiter character to the next, starting from the caller's line and column. It stops early at
 * '{', ':', ';' or an unclosed comment. Each public lookup tokenizes the header afresh and scans
 * the list, using keywordRegex to tell word-like tokens from punctuation.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    internal class CSharpCodeParser : BaseCodeParser
    {
        /// <summary>
        /// Every character here needs its own case in Tokenize's switch; one without a case would
        /// reach the default branch and throw.
        /// </summary>
        private static readonly char[] tokenChars
            = new char[] { '<', '>', '(', ')',
                           ' ', '\t', '\r', '\n', '/', '\\', '"',
                           '{',
                           ';',':',
                           '.'};

        private static readonly char[] endOfLineChars
            = new char[] { '\r', '\n' };
            
        private static List<TextToken> Tokenize(string text, int line, int column)
        {
            List<TextToken> result = new List<TextToken>(capacity: 64);

            // currentTokenStart marks where the pending token begins and scanTokenStart where the
            // next delimiter search begins; they drift apart when a delimiter is passed over
            // without flushing, such as a backslash, a lone '/' or whitespace inside a string.
            int currentTokenStart = 0;
            int scanTokenStart = 0;

            int currentLine = line;
            int currentColumn = column;
            // Toggled by every '"'; while set, whitespace, brackets, dots, '{', ':', ';' and '/'
            // do not split the token.
            bool insideAtString = false;
            while ( true )
            {
                bool mustIncrementColumn = true;
                int tokenStart = text.IndexOfAny(tokenChars, scanTokenStart);

                // The remainder is added even when it is empty, so "int Foo(" ends with an empty
                // token.
                if (tokenStart < 0)
                {
                    result.Add(new TextToken(text.Substring(currentTokenStart), currentLine, currentColumn));
                    break;
                }

                char c = text[tokenStart];
                int currentTokenLength = tokenStart - currentTokenStart;

                string currentToken = text.Substring(currentTokenStart, currentTokenLength);

                bool mustAddCurrent = false;
                int addCurrentLength = 0;
                int seek = 0;

                switch (c)
                {
                    // Whitespace ends the pending token but is not itself emitted.
                    case ' ':
                    case '\t':
                    case '\r':
                        if (insideAtString)
                            break;
                        mustAddCurrent = true;
                        addCurrentLength = 0;
                        break;

                    // A line break splits even inside a string, and the line and column counters
                    // are reset further down.
                    case '\n':
                        mustAddCurrent = true;
                        addCurrentLength = 0;
                        mustIncrementColumn = false;
                        break;

                    case '<':
                    case '>':
                    case '(':
                    case ')':
                    case '.':
                        if (insideAtString)
                            break;
                        mustAddCurrent = true;
                        addCurrentLength = 1;
                        break;

                    // seek of -1 stops the loop after the pending token is flushed, so a body,
                    // base list or statement end is never tokenized.
                    case '{':
                    case ':':
                    case ';':
                        if (insideAtString)
                            break;
                        mustAddCurrent = true;
                        seek = -1;
                        break;

                    case '/':
                        if (insideAtString
                            || text.Length <= tokenStart+1)
                            break;

                        char nextChar = text[tokenStart + 1];
                        switch (nextChar)
                        {
                            case '*':
                                mustAddCurrent = true;
                                int blockCommentEnd = text.IndexOf("*/", tokenStart + 2);

                                if (blockCommentEnd < 0)
                                {
                                    seek = -1;
                                }
                                else
                                {
                                    seek = blockCommentEnd - tokenStart + 1;
                                }
                                break;

                            // Scanning resumes at the line break itself, so the '\n' case still
                            // runs and advances the line count.
                            case '/':
                                mustAddCurrent = true;
                                int eolIndex = text.IndexOfAny(endOfLineChars, scanTokenStart);

                                if (eolIndex < 0)
                                {
                                    seek = -1;
                                }
                                else
                                {
                                    seek = eolIndex - tokenStart - 1;
                                }
                                break;

                        }
                        break;

                    // Skips the character after the backslash, so an escaped quote does not toggle
                    // the string flag; nothing is flushed.
                    case '\\':
                        seek = 1;
                        break;

                    // The quote becomes its own one-character token.
                    case '"':
                        insideAtString = !insideAtString;
                        mustAddCurrent = true;
                        addCurrentLength = 1;
                        seek = 0;
                        break;

                    default:
                        throw new ApplicationException();
                }

                // After flushing, currentTokenStart moves past the token, then past the delimiter
                // and any text skipped by seek.
                if (mustAddCurrent)
                {
                    if (currentTokenLength > 0)
                    {
                        result.Add(new TextToken(currentToken, currentLine, currentColumn));
                        currentTokenStart += currentTokenLength;
                    }

                    // The single-character token sits right after the pending one: "Foo(" read
                    // from column 5 gives "Foo" at 5 and "(" at 8.
                    if (addCurrentLength > 0)
                        result.Add(new TextToken(new string(c, addCurrentLength), currentLine, currentColumn + currentTokenLength));

                    currentTokenStart += seek + 1;
                }

                if (c == '\n')
                {
                    currentLine++;
                    currentColumn = 1;
                }

                if (seek < 0)
                    break;

                scanTokenStart = tokenStart + seek + 1;

                if (mustIncrementColumn)
                    currentColumn += currentTokenLength + seek + 1;

            }

            return result;
        }

        /// <summary>
        /// Matches tokens made only of word characters, the empty token included; punctuation
        /// tokens never match.
        /// </summary>
        private static readonly Regex keywordRegex = new Regex(@"^\w*$");

        /// <summary>
        /// Returns the last word-like token, or null only when the list has none.
        /// </summary>
        public override TextToken GetLastKeyword(string header, int line, int column)
        {
            List<TextToken> tokens = Tokenize(header, line, column);

            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                if (keywordRegex.IsMatch(tokens[i].Text))
                    return tokens[i];
            }
            return null;
        }

        /// <summary>
        /// Walks backwards until a "(" is seen, then skips generic arguments by depth: for "void
        /// Foo&lt;T&gt;(int x)", "&gt;" raises depth to 1, "T" is skipped, "&lt;" brings it back to
        /// 0, and "Foo" is returned.
        /// </summary>
        public override TextToken GetMethodName(string header, int line, int column)
        {
            List<TextToken> tokens = Tokenize(header, line, column);

            bool foundMethodStart = false;
            int depth = 0;
            for (int i = tokens.Count - 1; i >= 0; --i)
            {
                TextToken token = tokens[i];

                if (token.Text == "(")
                    foundMethodStart = true;
                else if ( foundMethodStart )
                {
                    switch(token.Text)
                    {
                        case ">":
                            depth++;
                            continue;
                        case "<":
                            depth--;
                            continue;
                    }

                    if (depth == 0 && keywordRegex.IsMatch(token.Text))
                        return token;
                }
            }
            return null;
        }

        /// <summary>
        /// A property header carries no parameter list, so its name is taken as the last word-like
        /// token.
        /// </summary>
        public override TextToken GetPropertyName(string header, int line, int column)
        {
            return GetLastKeyword(header, line, column);
        }

        /// <summary>
        /// Returns the first token exactly equal to "operator", not the operator symbol after it,
        /// or null when there is none.
        /// </summary>
        public override TextToken GetOperatorKeyword(string header, int line, int column)
        {
            List<TextToken> tokens = Tokenize(header, line, column);

            foreach (TextToken token in tokens)
            {
                if (token.Text == "operator")
                    return token;
            }

            return null;
        }
        
    }
}
