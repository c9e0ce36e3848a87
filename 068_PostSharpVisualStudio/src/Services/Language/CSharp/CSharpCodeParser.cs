using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
    /// <summary>
    /// Provides a means to parse C# language elements.
    /// </summary>
    internal sealed class CSharpCodeParser : BaseCodeParser
    {
        /// <summary>
        /// Readonly array of C# token characters.
        /// </summary>
        private static readonly char[] tokenChars = new char[] { '<', '>', '[', ']', '(', ')', ' ', '\t', '\r', '\n', 
            '/', '\\', '"', '{', ';', ':', '.' };

        /// <summary>
        /// Line comments end at the first CR or LF, so both are searched for.
        /// </summary>
        private static readonly char[] endOfLineChars = new char[] { '\r', '\n' };

        /// <summary>
        /// Regular expression used for a single keyword word match.
        /// </summary>
        private static readonly Regex keywordRegex = new Regex(@"^\w*$");

        /// <summary>
        /// Tokenizes the specified C# code member header.
        /// </summary>
        private static List<TextToken> Tokenize( string text,
                                                 int line,
                                                 int column )
        {
            // List to represent the tokenized header.
            List<TextToken> tokenizedHeader = new List<TextToken>( 64 );

            // Important pointers required to correctly tokenize the text.
            int currentTokenStart = 0, i = 0, lineStart = line, columnStart = column;
            // Tracks whether the scan is between double quotes; most delimiters are treated as
            // plain text while it is set.
            bool isInString = false;
            while ( i < text.Length )
            {
                // Indicates whether the column will move ahead. Whitespaces, strings and other multi-character tokens
                // do not have to increment the column value.
                bool incrementsColumn = true;

                // Get the next token character in text.
                int tokenCharIndex = text.IndexOfAny( tokenChars, i );

                // If no token character was found, assume the rest of the text to be one big token.
                if ( tokenCharIndex < 0 )
                {
                    // Add to results.
                    tokenizedHeader.Add( new TextToken( text.Substring( currentTokenStart ), lineStart, columnStart ) );

                    // Break because no token characters exist.
                    break;
                }

                // Get the token character as a char, since we are sure the obtained index is valid.
                char tokenChar = text[tokenCharIndex];

                // Indicates whether the current token character completes a token.
                bool isString = false;
                // Indicates whether the current token character starts a new line.
                bool isNewLine = false;
                // ignore is how many copies of the delimiter to emit as a token of its own; next
                // is how many extra characters to skip past it, with -1 meaning stop tokenizing.
                int ignore = 0, next = 0;

                // Get the character, make sure the last word made it, too.
                int lastWordEnd = tokenCharIndex - currentTokenStart;
                // Text from the last token start up to this delimiter; it becomes a word token
                // only when the delimiter completes a token.
                string lastWord = text.Substring( currentTokenStart, lastWordEnd );

                switch ( tokenChar )
                {
                    // Space, tab and CR end the pending word but produce no token themselves.
                    case ' ':
                    case '\t':
                    case '\r':
                        // Make sure to ignore whitespaces inside of strings.
                        if ( isInString )
                            break;

                        isString = true;
                        break;

                    // A body brace or semicolon ends the header: the pending word is kept, then
                    // scanning stops.
                    case '{':
                    case ';':
                        // Make sure to ignore these characters inside of strings.
                        if ( isInString )
                            break;

                        isString = true;
                        next = -1;
                        break;
                        
                    // A single colon, as before a base list or constraint, also ends the header.
                    case ':':
                        // Keep the '::' token together when outside of strings.
                        if ( !isInString && text.Length > tokenCharIndex + 1 && text[tokenCharIndex + 1] == ':')
                        {
                            // For "::" both colons go into one token; ignore 1 with a repeated
                            // char gives ":" only, so the pair is emitted as the pending word plus
                            // a two-char skip.
                            isString = false;
                            incrementsColumn = false;
                            ignore = 1;

                            // Make sure to return two characters and do not skip one of them.
                            next = 1;
                            break;
                        }

                        // Make sure to ignore a single colon inside of strings.
                        if ( isInString )
                            break;

                        isString = true;
                        next = -1;
                        break;

                    // LF moves to the next line and resets the column to 1; the pending word is
                    // still emitted with the position it started on.
                    case '\n':
                        isString = true;
                        isNewLine = true;
                        incrementsColumn = false;
                        break;

                    // Brackets and dots become one-character tokens of their own, so "A.B" yields
                    // "A", ".", "B" and GetMethodName can look for "(", "<" and ">".
                    case '(':
                    case ')':
                    case '<':
                    case '>':
                    case '[':
                    case ']':
                    case '.':
                        // Make sure to ignore these characters inside of strings.
                        if ( isInString )
                            break;

                        isString = true;
                        ignore = 1;
                        break;

                    case '/':
                        // Make sure to ignore comments inside of strings.
                        if ( isInString || text.Length <= tokenCharIndex + 1)
                            break;

                        // Get the next character.
                        char nextChar = text[tokenCharIndex + 1];
                        switch ( nextChar )
                        {
                            // This is a block comment.
                            case '*':
                                // Indicate that the comment is a token.
                                isString = true;

                                // Find the index of */.
                                int commentEndIndex = text.IndexOf( "*/", tokenCharIndex );

                                // If not found, indicate this problem and break.
                                if ( commentEndIndex < 0)
                                {
                                    // An unterminated block comment stops tokenizing.
                                    next = -1;
                                    break;
                                }

                                // Set the new cursor index.
                                next = commentEndIndex - tokenCharIndex + 1;
                                break;

                            case '/':
                                // This is a line comment.
                                isString = true;

                                // Find next token char.
                                int nextLine = text.IndexOfAny( endOfLineChars, i);

                                // If not found, set the cursor accordingly.
                                if ( nextLine < 0)
                                {
                                    // A line comment running to the end of the text stops
                                    // tokenizing.
                                    next = -1;
                                    break;
                                }

                                // Else, set the next line.
                                next = nextLine - tokenCharIndex - 1;
                                break;
                        }

                        break;

                    // A quote flips the in-string state and is emitted as a token.
                    case '"':
                        // Toggle the isInString option.
                        isInString = !isInString;

                        // This is indeed a block of a string.
                        isString = true;

                        // Available characters count.
                        ignore = 1;
                        next = 0;
                        break;

                    // The backslash is skipped together with one following character; inside a
                    // string this covers an escaped character.
                    case '\\':
                        next = 1;
                        break;

                    default:
                        // Unreachable while every character in tokenChars has a case above.
                        throw new ApplicationException();
                }

                // Check if string was completed.
                if ( isString )
                {
                    // Check if the next part should be appended as a string. The first string must be any word that
                    // didn't get this far due to a token character.
                    if ( lastWordEnd > 0 )
                    {
                        // Add last word.
                        tokenizedHeader.Add( new TextToken( lastWord, lineStart, columnStart ) );

                        // Save part read.
                        currentTokenStart += lastWordEnd;
                    }

                    // The delimiter token is placed right after the word that preceded it on the
                    // same line.
                    if ( ignore > 0 )
                    {
                        // This is indeed a text token happenning at token char.
                        tokenizedHeader.Add( new TextToken( new string( tokenChar, ignore ), lineStart, columnStart + lastWordEnd ) );
                    }

                    // Save the index read.
                    currentTokenStart += next + 1;
                }

                // Move to the next line once the pending word has been emitted.
                if ( isNewLine )
                {
                    lineStart++;
                    columnStart = 1;
                }

                // If final index is -1, break.
                if ( next < 0 )
                    break;

                // Forward the cursor by one character.
                i = tokenCharIndex + next + 1;

                // Forward the column.
                if ( incrementsColumn )
                    columnStart += (lastWordEnd) + next + 1;
            }

            // Return results.
            return tokenizedHeader;
        }

        /// <summary>
        /// Gets the last C# keyword given the code member header using recognized C# <see cref="TextToken" /> boundary values.
        /// </summary>
        /// <param name="header">Code member header.</param>
        /// <param name="line">Line.</param>
        /// <param name="column">Column.</param>
        public override TextToken GetLastKeyword( string header,
                                                  int line,
                                                  int column )
        {
            // Tokens are searched from the end, so the result is the last token made only of word
            // characters.
            List<TextToken> headerToken = Tokenize( header, line, column );

            // Returns the last token matching ^\w*$; an empty token would match too.
            for ( int i = headerToken.Count - 1; i >= 00; i-- )
            {
                // Check if match was found.
                if ( keywordRegex.IsMatch( headerToken[ i ].Text ) )
                    return headerToken[ i ];
            }

            return null;
        }

        /// <summary>
        /// Gets C# method name from the specified header, if such method can be found. If method name cannot
        /// be determined, null is returned.
        /// </summary>
        /// <remarks>
        /// Method name does not include the return type, however it does include the generic arguments. All dots
        /// are considered part of the name.
        /// </remarks>
        public override TextToken GetMethodName( string header,
                                                 int line,
                                                 int column )
        {
            // The first "(" marks the parameter list; the token before it is the name unless a
            // generic argument list closes there.
            List<TextToken> headerTokens = Tokenize( header, line, column );

            // Get open parentheses index.
            int parenIndex = headerTokens.FindIndex( ( TextToken token ) => token.Text == "(" );

            // Check if its not further than one, since at least its return type must be available.
            if ( parenIndex < 1)
                return null;

            // Check for the presence of the '>' token right before, indicating that the generics are present
            // for this method.
            if(headerTokens[parenIndex - 1].Text == ">")
            {
                // Make sure this part of the header isn't too short to have the return type.
                if ( parenIndex < 2)
                    return null;
                
                // Search for index of method name.
                parenIndex = headerTokens.FindLastIndex( parenIndex - 2, (TextToken currentToken) => currentToken.Text == "<");

                // In this case we have to search a little bit further. If this index is too close, there isn't enough space
                // for the return type!
                if ( parenIndex < 1)
                    return null;
            }

            // Return the method name text.
            return headerTokens[ parenIndex - 1 ];
        }

        /// <summary>
        /// Gets C# property name from the specified header, if such property can be found. If property name cannot
        /// be determined, null is returned.
        /// </summary>
        /// <remarks>
        /// Property name does not include the return type, nor does it include the generic arguments. All dots
        /// are considered part of the name.
        /// </remarks>
        public override TextToken GetPropertyName( string header,
                                                   int line,
                                                   int column )
        {
            // Property name is always the last keyword in the token.
            return this.GetLastKeyword( header, line, column );
        }

        /// <summary>
        /// Gets C# indexer keyword in the specified header.
        /// </summary>
        public override TextToken GetIndexerName( string header,
                                                  int line,
                                                  int column )
        {
            // Tokenize the header.
            List<TextToken> tokens = Tokenize( header, line, column );

            // Return null if index is incorrect.
            int index = tokens.FindIndex( ( TextToken token ) => token.Text == "this" );
            // Only the first "this" token counts; a "this" earlier in the header would be picked
            // instead of the indexer's.
            if ( index != -1 )
            {
                return tokens[ index ];
            }

            return null;
        }

        /// <summary>
        /// Gets C# operator keyword in the specified header.
        /// </summary>
        public override TextToken GetOperatorKeyword( string header,
                                                      int line,
                                                      int column )
        {
            // Tokenize the header.
            List<TextToken> tokens = Tokenize( header, line, column );

            // Return token if exists.
            foreach ( TextToken token in tokens )
            {
                // The first "operator" token is returned; conversion operators yield the same
                // keyword.
                if ( token.Text == "operator" )
                {
                    return token;
                }
            }

            return null;
        }
    }
}
