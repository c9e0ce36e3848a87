/*
 * Finds names in C# declaration headers by splitting the header text into tokens that carry their
 * line and column, then scanning those tokens. Tokenize moves from one delimiter character to the
 * next. It emits runs of word text and some punctuation, skips whitespace, comments and escaped
 * characters, and stops at the first brace, semicolon or colon outside a string literal. Each
 * public override tokenizes the header again and searches the list, backwards for the last word or
 * the word before the parameters, or forwards for the operator keyword.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.Services.Language.CSharp
{
  internal class CSharpCodeParser : BaseCodeParser
  {
    #region Tokenizer

    /// <summary>
    /// Characters where Tokenize may split. Each one has a case in the switch below; a character
    /// added here without a case makes Tokenize throw.
    /// </summary>
    static readonly char[] tokenChars = new char[] { '<', '>', '(', ')', ' ', '\t', '\r', '\n', '/', '\\', '"', '{', ';', ':', '.' };
    static readonly char[] endOfLineChars = new char[] { '\r', '\n' };

    /// <summary>
    /// Matches text made only of word characters, which tells identifiers apart from punctuation
    /// tokens.
    /// </summary>
    static readonly Regex keywordRegex = new Regex("^\\w*$");

    static List<TextToken> Tokenize(string text, int line, int column)
    {
      List<TextToken> tokens = new List<TextToken>(64);
      // currentTokenIndex marks where the pending token text starts, and currentCharIndex marks
      // where the next delimiter search starts. The two differ when a delimiter is passed without
      // splitting, as inside a string literal or at a lone slash.
      int currentTokenIndex = 0;
      int currentCharIndex = 0;
      int currentLine = line;
      int currentColumn = column;
      bool stringLiteral = false;

      while (true)
      {
        bool addNewLine = true;

        int tokenCharIndex = text.IndexOfAny(tokenChars, currentCharIndex);
        if (tokenCharIndex < 0)
        {
          // There is no more token character in the string.
          tokens.Add(new TextToken(text.Substring(currentTokenIndex), currentLine, currentColumn));
          break;
        }

        char tokenChar = text[tokenCharIndex];
        int textLength = tokenCharIndex - currentTokenIndex;
        string textValue = text.Substring(currentTokenIndex, textLength);

        bool addToken = false;
        int tokenLength = 0;
        int currentCharacterIndexDelta = 0;

        switch (tokenChar)
        {
          case '(':
          case ')':
          case '<':
          case '>':
          case '.':
            if (!stringLiteral)
            {
              addToken = true;
              tokenLength = 1;
            }
            break;

          case '{':
          case ';':
          case ':':
            if (!stringLiteral)
            {
              addToken = true;
              // The text before the brace, semicolon or colon is emitted, and the negative delta
              // ends the loop, so only the part of the header before it is read.
              currentCharacterIndexDelta = -1;
            }
            break;

          case '"':
            // While literal mode is on, whitespace and punctuation don't split, so the literal's
            // content stays in one token between the quote tokens.
            stringLiteral = !stringLiteral;
            addToken = true;
            tokenLength = 1;
            currentCharacterIndexDelta = 0;
            break;

          case ' ':
          case '\t':
          case '\r':
            if (!stringLiteral)
            {
              addToken = true;
              tokenLength = 0;
            }
            break;
          case '\n':
            addToken = true;
            tokenLength = 0;
            currentLine++;
            currentColumn = 1;
            addNewLine = false;
            break;
          case '\\':
            // Skips the character after a backslash so an escaped quote doesn't toggle literal
            // mode; nothing is emitted here.
            currentCharacterIndexDelta = 1;
            break;

          case '/':
            // A slash not followed by * or / leaves addToken false, so it stays part of the
            // surrounding text.
            if (!stringLiteral && text.Length > tokenCharIndex + 1)
            {
              char nextChar = text[tokenCharIndex + 1];
              switch (nextChar)
              {
                case '*':
                  addToken = true;
                  int index = text.IndexOf("*/", tokenCharIndex + 2);
                  if (index < 0)
                  {
                    currentCharacterIndexDelta = -1;
                  }
                  else
                  {
                    currentCharacterIndexDelta = index - tokenCharIndex + 1;
                  }
                  break;

                case '/':
                  addToken = true;
                  int endOfLineIndex = text.IndexOfAny(endOfLineChars, currentCharIndex);
                  if (endOfLineIndex < 0)
                  {
                    currentCharacterIndexDelta = -1;
                  }
                  else
                  {
                    // Resumes on the end-of-line character itself, so the newline case still
                    // counts the line. For example, a slash at 1 and a newline at 4 give a delta
                    // of 2 and a next index of 4.
                    currentCharacterIndexDelta = endOfLineIndex - tokenCharIndex - 1;
                  }
                  break;
              }
            }
            break;

          default:
            throw new ApplicationException();

        }

        if (addToken)
        {
          if (textLength > 0)
          {
            tokens.Add(new TextToken(textValue, currentLine, currentColumn));
            currentTokenIndex += textLength;
          }

          if (tokenLength > 0)
          {
            tokens.Add(new TextToken(new string(tokenChar, tokenLength), currentLine, currentColumn + textLength));
          }

          // Steps past the delimiter and any characters that the delta skipped.
          currentTokenIndex += currentCharacterIndexDelta + 1;
        }

        if (currentCharacterIndexDelta < 0)
        {
          break;
        }
        else
        {
          currentCharIndex = tokenCharIndex + currentCharacterIndexDelta + 1;
          // The column moves by the consumed text, the delimiter and any skipped characters. After
          // a newline it keeps the 1 set above.
          if (addNewLine) currentColumn += textLength + currentCharacterIndexDelta + 1;
        }

      }

      return tokens;
    }

    #endregion

    /// <summary>
    /// Returns the word-only token nearest the end of the header, or null if there is none.
    /// </summary>
    public override TextToken GetLastKeyword(string header, int line, int column)
    {
      List<TextToken> tokens = Tokenize(header, line, column);

      // Find the last keyword.
      for (int i = tokens.Count - 1; i >= 0; i--)
      {
        if (keywordRegex.IsMatch(tokens[i].Text))
        {
          return tokens[i];
        }
      }

      
      return null;
    }

    public override TextToken GetMethodName(string header, int line, int column)
    { 
      List<TextToken> tokens = Tokenize(header, line, column);

      // Determine whether the method has parameters.
      bool hasParameters = false;

      int angleBracketCounter = 0;
      // Scans backwards from the last "(" and skips generic arguments by counting angle brackets.
      // For "void Foo<T>(List<T> x)", ">" and "<" bring the counter back to 0 before "Foo" is
      // reached and returned. Returns null if there is no "(".
      for( int i = tokens.Count - 1;  i >= 0; i-- )
      {
        TextToken token = tokens[i];
        if ( token.Text == "(" )
          hasParameters = true;
        else if ( hasParameters )
        {
          switch( token.Text )
          {
            case ">":
              angleBracketCounter++;
              continue;
            case "<":
              angleBracketCounter--;
              continue;
          }

          if (angleBracketCounter == 0 && keywordRegex.IsMatch(token.Text))
          {
            return token;
          }
        }
      }

      return null;
    }

    public override TextToken GetPropertyName(string header, int line, int column)
    {
      // A property header ends with its name, so the last word token is used.
      return GetLastKeyword(header, line, column);
    }

    public override TextToken GetOperatorKeyword(string header, int line, int column)
    {
      List<TextToken> tokens = Tokenize(header, line, column);

      // Returns the first token whose text is exactly "operator", or null.
      foreach (TextToken t in tokens)
      {
        if ( t.Text == "operator" )
          return t;
      }

      return null;
    }

 
  }
}
