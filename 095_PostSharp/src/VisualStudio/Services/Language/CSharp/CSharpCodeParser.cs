/*
 * Splits a C# declaration header into text tokens that carry their line and column, then picks out
 * the token that names the declaration. Each public lookup runs the private Tokenize over the
 * header and searches the resulting list. The lookups find the last word, the method name, the
 * indexer's "this" keyword or the "operator" keyword. Tokenize stops at the first ';', '{' or
 * single ':' outside a string, so only the part before a body, base list or initializer is
 * searched. The only shared state is two static read-only character arrays and a regex.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Tagging.Code;
using PostSharp.VisualStudio.Tagging.Concurrency;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{


    [Immutable]
    internal sealed class CSharpCodeParser : BaseCodeParser
    {
        /// <summary>
        /// Every character here has its own case in the switch in Tokenize; adding one without a
        /// case reaches the default throw.
        /// </summary>
        private static readonly char[] tokenChars = new char[] { '<', '>', '[', ']', '(', ')', ' ', '\t', '\r', '\n', '/', '\\', '"', '{', ';', ':', '.' };
        private static readonly char[] endOfLineChars = new char[] { '\r', '\n' };

        /// <summary>
        /// Line and column give the position of text[0]. A token is emitted only when a delimiter
        /// counts as blank; otherwise the pending text keeps growing from lastTextChar.
        /// </summary>
        private static List<TextToken> Tokenize( string text, int line, int column )
        {
            List<TextToken> result = new List<TextToken>( 64 );

            int lastTextChar = 0;
            int index = 0;
            int currentLine = line, currentColumn = column;
            // Flipped by every '"'; while it is set, spaces, tabs, '\r', brackets, dots and
            // terminators do not split the text.
            Boolean isWithinString = false;

            while ( index < text.Length )
            {
                bool keepColumnCount = true;
                // Finding the next token.
                int tokenIndex = text.IndexOfAny( tokenChars, index );

                // End of the text.
                if ( tokenIndex < 0 )
                {
                    // Text after the last delimiter becomes the final token; if the text ends on a
                    // delimiter, the loop ends with index at Length and adds nothing more.
                    result.Add( new TextToken( text.Substring( lastTextChar ), currentLine, currentColumn ) );
                    break;
                }

                char c = text[tokenIndex];

                int len = tokenIndex - lastTextChar;
                string content = text.Substring( lastTextChar, len );

                // isBlank flushes the pending text, duplicate also emits the delimiter as its own
                // token, and skip counts extra characters consumed after it, with -1 ending
                // tokenization.
                bool isBlank = false;
                int duplicate = 0;
                int skip = 0;

                int currentGetColumn = currentColumn;
                int currentGetLine = currentLine;

                switch ( c )
                {
                    case '\r':
                    case ' ':
                    case '\t':
                        if ( !isWithinString )
                        {
                            isBlank = true;
                        }
                        break;

                    // '\n' splits even inside a string and moves tracking to column 1 of the next
                    // line.
                    case '\n':
                        isBlank = true;

                        currentGetLine++;
                        currentGetColumn = 1;
                        keepColumnCount = false;
                        break;

                    case '(':
                    case ')':
                    case '.':
                    case '<':
                    case '>':
                    case '[':
                    case ']':
                        if ( !isWithinString )
                        {
                            isBlank = true;
                            duplicate = 1;
                        }
                        break;

                    case ':':

                        // For "global::System" this case is not blank and skip is 1, so both
                        // colons are stepped over while lastTextChar stays put, giving the single
                        // token "global::System".
                        if ( !isWithinString && ( text.Length > ( tokenIndex + 1 ) && text[tokenIndex + 1] == ':' ) )
                        {
                            isBlank = false;
                            keepColumnCount = false;
                            duplicate = 1;
                            skip = 1;
                        }
                        else if ( !isWithinString )
                        {
                            isBlank = true;
                            // A lone ':' ends the header, so a base list or constructor
                            // initializer is never tokenized.
                            skip = -1;
                        }
                        break;

                    case ';':
                    case '{':
                        if ( !isWithinString )
                        {
                            isBlank = true;
                            skip = -1;
                        }
                        break;
                    case '/':
                        if ( !isWithinString && text.Length > ( tokenIndex + 1 ) )
                        {
                            switch ( text[tokenIndex + 1] )
                            {
                                case '*':
                                    isBlank = true;
                                    int index2 = text.IndexOf( "*/", tokenIndex );

                                    if ( index2 < 0 )
                                    {
                                        skip = -1;
                                    }
                                    else
                                    {
                                        skip = index2 - tokenIndex + 1;
                                    }
                                    break;

                                case '/':
                                    isBlank = true;
                                    int index1 = text.IndexOfAny( endOfLineChars, index );

                                    if ( index1 < 0 )
                                    {
                                        skip = -1;
                                    }
                                    else
                                    {
                                        // For "// x\ny", index1 is 4 and skip is 3, so the next
                                        // index is 4 and the '\n' is still handled, which counts
                                        // the new line.
                                        skip = index1 - tokenIndex - 1;
                                    }
                                    break;
                            }
                        }
                        break;
                    case '"':
                        // Both the opening and the closing quote are emitted as their own tokens.
                        isWithinString = !isWithinString;
                        isBlank = true;
                        duplicate = 1;
                        skip = 0;
                        break;

                    case '\\':
                        // The escaped character is stepped over, so '\"' does not toggle the
                        // string state; both characters stay in the pending text.
                        skip = 1;
                        break;

                    default:
                        // Every character in tokenChars has a case, so this is reached only if the
                        // array and the switch disagree.
                        throw new ApplicationException();
                }


                if ( isBlank )
                {
                    if ( len > 0 )
                    {
                        result.Add( new TextToken( content, currentLine, currentColumn ) );
                        lastTextChar += len;
                    }

                    if ( duplicate > 0 )
                    {
                        // The delimiter's column is the one just after the flushed content.
                        result.Add( new TextToken( new string( c, duplicate ), currentLine,
                                                   currentColumn + len ) );
                    }

                    // Moves past the delimiter and any skipped characters; with skip -1 the
                    // position is not used, since the loop breaks next.
                    lastTextChar += skip + 1;
                }

                if ( skip < 0 )
                {
                    break;
                }

                index = tokenIndex + skip + 1;

                if ( keepColumnCount )
                {
                    // Keeps currentColumn at the column of lastTextChar on the blank path.
                    currentColumn += len + skip + 1;
                }
                else
                {
                    // For '\n' this is column 1 of the next line; for '::' the column stays,
                    // because lastTextChar did not move.
                    currentColumn = currentGetColumn;
                    currentLine = currentGetLine;
                }
            }

            return result;
        }

        public override TextToken GetLastKeyword( string header, int line, int column )
        {
            List<TextToken> tokens = Tokenize( header, line, column );

            // Find the last token that consists of word characters only.
            for ( int i = tokens.Count - 1; i >= 0; i-- )
            {
                // The regex also matches an empty string, so an empty token would qualify here.
                if ( keywordRegex.IsMatch( tokens[i].Text ) )
                {
                    return tokens[i];
                }
            }

            return null;
        }

        public override TextToken GetMethodName( string header, int line, int column )
        {
            List<TextToken> tokens = Tokenize( header, line, column );
            int startParenthesis = tokens.FindIndex( ( token ) => token.Text == "(" );

            // Returns null when there is no '(' or when '(' is the first token, because then no
            // name precedes it.
            if ( startParenthesis < 1 )
            {
                return null;
            }

            // When there are generics into method names.
            if ( tokens[startParenthesis - 1].Text == ">" )
            {
                // Without this guard, the start index passed to FindLastIndex below would be -1.
                if ( startParenthesis < 2 )
                {
                    return null;
                }

                // For "void Foo<T>(T x)" the tokens are void, Foo, <, T, >, (, …; searching back
                // from index 3 finds '<' at 2, so "Foo" at index 1 is returned.
                startParenthesis = tokens.FindLastIndex( startParenthesis - 2, ( token ) => token.Text == "<" );

                if ( startParenthesis < 1 )
                {
                    return null;
                }
            }

            return tokens[startParenthesis - 1];
        }

        public override TextToken GetPropertyName( string header, int line, int column )
        {
            // Tokenize stops at '{', so for "public int Count { get; }" the accessor block is
            // never reached and "Count" is returned.
            return GetLastKeyword( header, line, column );
        }

        public override TextToken GetIndexerName( string header, int line, int column )
        {
            List<TextToken> tokens = Tokenize( header, line, column );
            // Returns the first "this" token, which names an indexer; null if there is none.
            int index = tokens.FindIndex( ( token ) => token.Text == "this" );
            return index != -1 ? tokens[index] : null;
        }

        public override TextToken GetOperatorKeyword( string header, int line, int column )
        {
            List<TextToken> tokens = Tokenize( header, line, column );

            // The "operator" keyword token is returned, not the operator symbol after it.
            foreach ( TextToken token in tokens )
            {
                if ( token.Text == "operator" )
                {
                    return token;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches tokens made only of word characters, including the empty string.
        /// </summary>
        private static readonly Regex keywordRegex = new Regex( @"^\w*$" );
    }
}
